#!/bin/bash
# Starts Xem_gio on this machine as its users run it: builds it, starts PostgreSQL and the SQL Server
# stand-in with the sample databases (stubs/start.sh), puts beside the program the stand-in files
# config.sys (written with LoadConfig.Load_Config, pointing at localhost), UPDATE.xml (this version,
# so no update is offered) and Check_file.txt (libraries present, so none is downloaded), then runs
# it with Mono: on $DISPLAY when there is one, else under Xvfb.
set -e
cd "$(dirname "$0")/.."
ROOT="$PWD"
bash stubs/start.sh
dotnet build src/Xem_gio.csproj
cd src/bin/Debug/net48
csharp -r:./Xem_gio.exe -e 'var c = new LoadConfig.Load_Config(); System.IO.File.WriteAllLines("config.sys", new[] {
    c.Save_config("'"${XEMGIO_SQL_SERVER:-localhost}"'", "1"), c.Save_config("sa", "2"), c.Save_config("Xemgio_2026", "3"), c.Save_config("XEM_GIO", "4") });'
cp "$ROOT/stubs/program/UPDATE.xml" UPDATE.xml
touch Check_file.txt
export LANG=en_GB.UTF-8 MONO_IOMAP=all MONO_REGISTRY_PATH="$ROOT/stubs/registry"
if [ -n "$DISPLAY" ]; then exec mono Xem_gio.exe; fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono Xem_gio.exe
