-- Stand-in cho cơ sở dữ liệu HIS phiên bản 6.0 của bệnh viện: chỉ các bảng và cột mà các câu
-- lệnh trong src/ dùng cho phiên bản 6.0 (và các câu lệnh chung), cùng vài dòng dữ liệu mẫu
-- của ngày 01/12/2026.
CREATE TABLE [dbo].[dmkk]([makk] [nvarchar](10) NOT NULL, [tenkk] [nvarchar](100) NULL, [mahis] [nvarchar](20) NULL)
CREATE TABLE [dbo].[dmnhanvien]([manv] [nvarchar](20) NOT NULL, [tennv] [nvarchar](100) NULL, [makk] [nvarchar](10) NULL, [chungchinghe] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dangky]([makcb] [nvarchar](20) NOT NULL, [hoten] [nvarchar](100) NULL, [madoituong] [int] NULL, [ngaydk] [datetime] NULL)
CREATE TABLE [dbo].[thanhtoan]([mathanhtoan] [nvarchar](20) NOT NULL, [sophieu] [nvarchar](20) NULL, [makcb] [nvarchar](20) NULL, [ngay] [datetime] NULL, [makk] [nvarchar](10) NULL, [bschidinh] [nvarchar](20) NULL)
CREATE TABLE [dbo].[thanhtoanct]([mathanhtoan] [nvarchar](20) NOT NULL, [mahh] [nvarchar](20) NULL, [tienbh] [numeric](18, 2) NULL, [TTThau130] [nvarchar](50) NULL)
CREATE TABLE [dbo].[ketquacls]([mathanhtoanct] [nvarchar](20) NOT NULL, [idtt] [nvarchar](20) NULL, [mathanhtoan] [nvarchar](20) NULL, [makcb] [nvarchar](20) NULL, [mahh] [nvarchar](20) NULL, [ngayth] [datetime] NULL, [ngaylam] [datetime] NULL, [manvlam] [nvarchar](20) NULL, [maktvlam] [nvarchar](20) NULL, [InstrumentID] [nvarchar](20) NULL, [ngaykhopBC] [datetime] NULL, [docketqua] [nvarchar](MAX) NULL, [ketluan] [nvarchar](MAX) NULL)
CREATE TABLE [dbo].[dmdichvu]([mahh] [nvarchar](20) NOT NULL, [tendichvu] [nvarchar](200) NULL, [mabhyt] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dmmaycls]([InstrumentID] [nvarchar](20) NOT NULL, [mamay] [nvarchar](20) NULL, [tenmay] [nvarchar](100) NULL)
CREATE TABLE [dbo].[dmttthuocvattutheongay]([mahh] [nvarchar](20) NOT NULL, [tenhh] [nvarchar](200) NULL, [mabhyt] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dangkyravien]([makcb] [nvarchar](20) NOT NULL, [ngay] [datetime] NULL)
CREATE TABLE [dbo].[phauthuat]([maphauthuat] [nvarchar](20) NOT NULL, [sophieu] [nvarchar](20) NULL, [makcb] [nvarchar](20) NULL, [mahh] [nvarchar](20) NULL, [mathanhtoan] [nvarchar](20) NULL, [ngaybatdaumo] [datetime] NULL, [ngayketthucmo] [datetime] NULL, [ngayduyetmo] [datetime] NULL)
CREATE TABLE [dbo].[phauthuatthuchien]([maphauthuat] [nvarchar](20) NOT NULL, [manv] [nvarchar](20) NULL)
CREATE TABLE [dbo].[khambenh]([makcb] [nvarchar](20) NOT NULL, [manv] [nvarchar](20) NULL, [ngay] [datetime] NULL)
CREATE TABLE [dbo].[donthuoc]([sophieu] [nvarchar](20) NOT NULL, [ngay] [datetime] NULL)
CREATE TABLE [dbo].[thanhtoanrv]([makcb] [nvarchar](20) NOT NULL, [ngaytt] [datetime] NULL, [lock] [nvarchar](1) NULL)
CREATE TABLE [dbo].[dangkythebhyt]([makcb] [nvarchar](20) NOT NULL, [mathe] [nvarchar](2) NULL, [maql] [nvarchar](1) NULL, [matinh] [nvarchar](2) NULL, [maquan] [nvarchar](2) NULL, [thutu] [nvarchar](10) NULL)
CREATE TABLE [dbo].[dmgiuong]([magiuong] [nvarchar](10) NOT NULL, [sogiuong] [nvarchar](10) NULL, [makk] [nvarchar](10) NULL)
CREATE TABLE [dbo].[xepphonggiuong]([makcb] [nvarchar](20) NOT NULL, [magiuong] [nvarchar](10) NULL, [tungay] [datetime] NULL, [denngay] [datetime] NULL, [makk] [nvarchar](10) NULL)
GO
INSERT INTO dmkk (makk, tenkk, mahis) VALUES
 (N'K01', N'Khoa Chẩn đoán hình ảnh', N'CDHA'), (N'K02', N'Khoa Ngoại', N'NGOAI'), (N'K03', N'Khoa Khám bệnh', N'KB'), (N'K09', N'Phòng Kế toán', N'')
INSERT INTO dmnhanvien (manv, tennv, makk, chungchinghe) VALUES
 (N'1001', N'Nguyễn Văn An', N'K01', N'CCHN-1001'), (N'1002', N'Trần Thị Bình', N'K01', N'CCHN-1002'), (N'1003', N'Lê Văn Cường', N'K02', N'CCHN-1003'),
 (N'1004', N'Phạm Thị Dung', N'K02', N'CCHN-1004'), (N'1005', N'Vũ Văn Giang', N'K03', N'CCHN-1005'), (N'1006', N'Đỗ Thị Hoa', N'K03', N'CCHN-1006'),
 (N'38710', N'Hoàng Văn Em', N'K01', N'CCHN-38710')
INSERT INTO dmdichvu (mahh, tendichvu, mabhyt) VALUES
 (N'HH01', N'Chụp X-quang ngực thẳng', N'XQ01'), (N'HH02', N'Siêu âm ổ bụng', N'SA01'), (N'HH03', N'Điện tim thường', N'DT01'),
 (N'HH04', N'Tổng phân tích tế bào máu', N'XN01'), (N'HH05', N'Phẫu thuật nội soi cắt ruột thừa', N'PT01')
INSERT INTO dmmaycls (InstrumentID, mamay, tenmay) VALUES
 (N'M01', N'XQ-01', N'Máy X-quang kỹ thuật số'), (N'M02', N'SA-01', N'Máy siêu âm'), (N'M03', N'DT-01', N'Máy điện tim 12 kênh')
INSERT INTO dmttthuocvattutheongay (mahh, tenhh, mabhyt) VALUES (N'TH01', N'Paracetamol 500mg', N'40.100'), (N'TH02', N'Oxy y tế', N'40.17')
GO
INSERT INTO dangky (makcb, hoten, madoituong, ngaydk) VALUES
 (N'2600000201', N'Lý Văn Bảo', 1, '2026-12-01 07:30:00'), (N'2600000202', N'Mai Thị Cúc', 1, '2026-12-01 07:40:00'),
 (N'2600000203', N'Hà Văn Dũng', 1, '2026-12-01 23:20:00'), (N'2600000204', N'Quách Thị Én', 1, '2026-12-01 07:55:00'),
 (N'2600000205', N'Kim Văn Phong', 1, '2026-12-01 08:25:00')
INSERT INTO thanhtoan (mathanhtoan, sophieu, makcb, ngay, makk, bschidinh) VALUES
 (N'TT601', N'D60001', N'2600000201', '2026-12-01 07:50:00', N'K01', N'1006'),
 (N'TT602', N'D60002', N'2600000202', '2026-12-01 07:55:00', N'K01', N'1006'),
 (N'TT603', N'P60003', N'2600000202', '2026-12-01 09:00:00', N'K02', N'1003'),
 (N'TT604', N'D60004', N'2600000203', '2026-12-01 23:30:00', N'K02', N'1005'),
 (N'TT605', N'K60005', N'2600000204', '2026-12-01 08:00:00', N'K03', N'1005'),
 (N'TT606', N'K60006', N'2600000205', '2026-12-01 08:30:00', N'K03', N'1005')
INSERT INTO thanhtoanct (mathanhtoan, mahh, tienbh, TTThau130) VALUES
 (N'TT601', N'HH01', 60000, N'G1'), (N'TT601', N'HH02', 60000, N'G1'), (N'TT602', N'HH01', 60000, N'G1'), (N'TT603', N'HH05', 500000, N'G1'),
 (N'TT604', N'HH03', 30000, N'G1'), (N'TT601', N'TH01', 15000, NULL), (N'TT601', N'TH02', 5000, NULL)
GO
INSERT INTO ketquacls (mathanhtoanct, idtt, mathanhtoan, makcb, mahh, ngayth, ngaylam, manvlam, maktvlam, InstrumentID, ngaykhopBC, docketqua, ketluan) VALUES
 (N'CT601', N'CT601', N'TT601', N'2600000201', N'HH01', '2026-12-01 08:00:00', '2026-12-01 08:10:00', N'1001', N'1002', N'M01', NULL, N'Hai phế trường sáng đều', N'Phổi bình thường'),
 (N'CT602', N'CT602', N'TT601', N'2600000201', N'HH02', '2026-12-01 08:05:00', '2026-12-01 08:20:00', N'1003', N'1004', N'M02', NULL, N'Gan không to, nhu mô đều', N'Gan mật bình thường'),
 (N'CT603', N'CT603', N'TT602', N'2600000202', N'HH01', '2026-12-01 08:05:00', '2026-12-01 08:12:00', N'1001', N'1002', N'M01', NULL, N'Hai phổi không thấy tổn thương', N'Bóng tim không to'),
 (N'CT604', N'CT604', N'TT604', N'2600000203', N'HH03', '2026-12-01 23:40:00', '2026-12-02 00:00:00', N'1004', N'1002', N'M03', NULL, N'Tần số 80 lần mỗi phút', N'Nhịp xoang')
INSERT INTO phauthuat (maphauthuat, sophieu, makcb, mahh, mathanhtoan, ngaybatdaumo, ngayketthucmo, ngayduyetmo) VALUES
 (N'PT601', N'T60001', N'2600000202', N'HH05', N'TT603', '2026-12-01 09:30:00', '2026-12-01 10:30:00', '2026-12-01 07:00:00')
INSERT INTO phauthuatthuchien (maphauthuat, manv) VALUES (N'PT601', N'1003')
INSERT INTO dangkyravien (makcb, ngay) VALUES (N'2600000202', '2026-12-01 12:00:00')
GO
INSERT INTO khambenh (makcb, manv, ngay) VALUES (N'2600000204', N'1005', '2026-12-01 08:00:00'), (N'2600000205', N'1005', '2026-12-01 08:30:00')
INSERT INTO donthuoc (sophieu, ngay) VALUES (N'K60005', '2026-12-01 08:20:00'), (N'K60006', '2026-12-01 09:00:00')
INSERT INTO thanhtoanrv (makcb, ngaytt, lock) VALUES (N'2600000204', '2026-12-01 08:40:00', N'1'), (N'2600000205', '2026-12-01 09:10:00', N'1')
GO
