#!/bin/bash
# Dựng chương trình và bộ kiểm thử, khởi động PostgreSQL và stand-in SQL Server (stubs/start.sh,
# dữ liệu mẫu nạp lại từ đầu), rồi chạy xunit dưới Mono và Xvfb.
set -e
cd "$(dirname "$0")/.."
XEMGIO_RESET=1 bash stubs/start.sh
dotnet build tests/Xem_gio.Tests.csproj
export LANG=en_GB.UTF-8 MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/stubs/registry"
xvfb-run -a -s "-screen 0 1600x1000x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Xem_gio.Tests.dll -parallel none -noshadow -noappdomain "$@"
