-- Stand-in cho cơ sở dữ liệu HIS phiên bản 3.0 của bệnh viện (DATA_HIS, tên có "ST"): chỉ các
-- bảng và cột mà các câu lệnh trong src/ dùng cho phiên bản 3.0, cùng vài dòng dữ liệu mẫu
-- của ngày 01/12/2026 để mỗi chức năng có dữ liệu để tìm.
CREATE TABLE [dbo].[dmkk]([makk] [nvarchar](10) NOT NULL, [tenkk] [nvarchar](100) NULL, [maloaikk] [nvarchar](10) NULL)
CREATE TABLE [dbo].[dmnhanvien]([manv] [nvarchar](20) NOT NULL, [tennv] [nvarchar](100) NULL, [makk] [nvarchar](10) NULL)
CREATE TABLE [dbo].[dangky]([makcb] [nvarchar](20) NOT NULL, [hoten] [nvarchar](100) NULL, [madt] [int] NULL, [ngay] [datetime] NULL, [thetam] [int] NULL)
CREATE TABLE [dbo].[thanhtoan]([sophieu] [nvarchar](20) NOT NULL, [makcb] [nvarchar](20) NULL, [ngay] [datetime] NULL, [gio] [datetime] NULL, [makkn] [nvarchar](10) NULL, [t_bhtt] [numeric](18, 2) NULL, [bschidinh] [nvarchar](20) NULL)
CREATE TABLE [dbo].[thanhtoanct]([idtt] [nvarchar](20) NOT NULL, [sophieu] [nvarchar](20) NULL, [mahh] [nvarchar](20) NULL, [tienbh] [numeric](18, 2) NULL, [TTThau130] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dalam]([idtt] [nvarchar](20) NOT NULL, [ngaygiobd] [datetime] NULL, [ngay] [datetime] NULL, [gio] [datetime] NULL, [manv] [nvarchar](20) NULL, [manvktv] [nvarchar](20) NULL, [InstrumentID] [nvarchar](20) NULL, [ailam] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dmchitietdichvu]([mahh] [nvarchar](20) NOT NULL, [tenhh] [nvarchar](200) NULL, [mabhyt] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dmthuocvattu]([mahh] [nvarchar](20) NOT NULL, [tenhh] [nvarchar](200) NULL, [mabhyt] [nvarchar](50) NULL)
CREATE TABLE [dbo].[dmmayxetnghiem]([InstrumentID] [nvarchar](20) NOT NULL, [mamay] [nvarchar](20) NULL, [tenmay] [nvarchar](100) NULL)
CREATE TABLE [dbo].[ketquadichvu]([idtt] [nvarchar](20) NOT NULL, [ketqua] [nvarchar](MAX) NULL, [motaketqua] [nvarchar](MAX) NULL)
CREATE TABLE [dbo].[ravien]([makcb] [nvarchar](20) NOT NULL, [gio] [datetime] NULL)
CREATE TABLE [dbo].[raviennt]([makcb] [nvarchar](20) NOT NULL, [gio] [datetime] NULL)
CREATE TABLE [dbo].[phauthuat]([sophieu] [nvarchar](20) NOT NULL, [sophieutt] [nvarchar](20) NULL, [mahh] [nvarchar](20) NULL, [ngaygiobdmo] [datetime] NULL, [ngaygioktmo] [datetime] NULL, [bcode] [nvarchar](20) NULL)
CREATE TABLE [dbo].[nguoithuchien]([sophieu] [nvarchar](20) NOT NULL, [manv] [nvarchar](20) NULL)
CREATE TABLE [dbo].[khambenh]([makcb] [nvarchar](20) NOT NULL, [manv] [nvarchar](20) NULL, [ngay] [datetime] NULL, [gio] [datetime] NULL)
CREATE TABLE [dbo].[donthuoc]([sophieu] [nvarchar](20) NOT NULL, [ngay] [datetime] NULL, [gio] [datetime] NULL)
CREATE TABLE [dbo].[thanhtoanrv]([makcb] [nvarchar](20) NOT NULL, [ngaytt] [datetime] NULL, [lock] [nvarchar](1) NULL)
CREATE TABLE [dbo].[dangkythebhyt]([makcb] [nvarchar](20) NOT NULL, [mathe] [nvarchar](2) NULL, [maql] [nvarchar](1) NULL, [matinh] [nvarchar](2) NULL, [maquan] [nvarchar](2) NULL, [thutu] [nvarchar](10) NULL)
CREATE TABLE [dbo].[dmgiuong]([magiuong] [nvarchar](10) NOT NULL, [sogiuong] [nvarchar](10) NULL, [makk] [nvarchar](10) NULL)
CREATE TABLE [dbo].[xepphonggiuong]([makcb] [nvarchar](20) NOT NULL, [magiuong] [nvarchar](10) NULL, [tungay] [datetime] NULL, [denngay] [datetime] NULL, [makk] [nvarchar](10) NULL)
GO
INSERT INTO dmkk (makk, tenkk, maloaikk) VALUES
 (N'K01', N'Khoa Chẩn đoán hình ảnh', N'KA'), (N'K02', N'Khoa Ngoại', N'KA'), (N'K03', N'Khoa Khám bệnh', N'KA'), (N'K04', N'Khoa Nội', N'KA'), (N'K09', N'Phòng Kế toán', N'PB')
INSERT INTO dmnhanvien (manv, tennv, makk) VALUES
 (N'1001', N'Nguyễn Văn An', N'K01'), (N'1002', N'Trần Thị Bình', N'K01'), (N'1003', N'Lê Văn Cường', N'K02'), (N'1004', N'Phạm Thị Dung', N'K02'),
 (N'1005', N'Vũ Văn Giang', N'K03'), (N'1006', N'Đỗ Thị Hoa', N'K03'), (N'38710', N'Hoàng Văn Em', N'K01')
INSERT INTO dmchitietdichvu (mahh, tenhh, mabhyt) VALUES
 (N'HH01', N'Chụp X-quang ngực thẳng', N'XQ01'), (N'HH02', N'Siêu âm ổ bụng', N'SA01'), (N'HH03', N'Điện tim thường', N'DT01'),
 (N'HH04', N'Tổng phân tích tế bào máu', N'XN01'), (N'HH05', N'Phẫu thuật nội soi cắt ruột thừa', N'PT01'), (N'HH06', N'Nội soi dạ dày', N'NS01'),
 (N'HH07', N'Khâu vết thương phần mềm', N'TT01')
INSERT INTO dmthuocvattu (mahh, tenhh, mabhyt) VALUES
 (N'TH01', N'Paracetamol 500mg', N'40.100'), (N'TH02', N'Oxy y tế', N'40.17'), (N'VT01', N'Bơm tiêm 5ml', N'N03.01.070')
INSERT INTO dmmayxetnghiem (InstrumentID, mamay, tenmay) VALUES
 (N'M01', N'XQ-01', N'Máy X-quang kỹ thuật số'), (N'M02', N'SA-01', N'Máy siêu âm'), (N'M03', N'DT-01', N'Máy điện tim 12 kênh')
GO
INSERT INTO dangky (makcb, hoten, madt, ngay, thetam) VALUES
 (N'2600000101', N'Nguyễn Văn Hùng', 1, '2026-12-01 07:30:00', 1),
 (N'2600000102', N'Trần Thị Lan', 1, '2026-11-28 07:40:00', 0),
 (N'2600000103', N'Lê Văn Minh', 1, '2026-12-01 08:30:00', 0),
 (N'2600000104', N'Phạm Thị Ngọc', 1, '2026-11-30 09:00:00', 0),
 (N'2600000105', N'Hoàng Văn Phúc', 1, '2026-12-01 10:40:00', 0),
 (N'2600000106', N'Vũ Thị Quế', 1, '2026-12-01 07:20:00', 0),
 (N'2600000107', N'Đỗ Văn Sơn', 1, '2026-12-01 14:50:00', 0),
 (N'2600000108', N'Đinh Văn Tú', 1, '2026-12-01 07:45:00', 0),
 (N'2600000109', N'Lương Thị Vân', 1, '2026-12-01 07:45:00', 0),
 (N'2600000110', N'Cao Văn Xuân', 1, '2026-12-01 07:40:00', 0),
 (N'2600000111', N'Ngô Văn Tài', 1, '2026-12-01 08:50:00', 0),
 (N'2600000112', N'Bùi Thị Uyên', 1, '2026-11-30 23:40:00', 0),
 (N'2600000113', N'Tạ Văn Vinh', 1, '2026-11-30 23:30:00', 0),
 (N'2600000120', N'Kiều Văn An', 1, '2026-12-01 07:55:00', 0),
 (N'2600000121', N'Lưu Thị Bích', 1, '2026-12-01 07:56:00', 0),
 (N'2600000122', N'Mạc Văn Chiến', 1, '2026-12-01 08:25:00', 0),
 (N'2600000123', N'Ninh Thị Duyên', 1, '2026-12-01 09:55:00', 0),
 (N'2600000124', N'Ông Văn Đức', 1, '2026-12-01 10:55:00', 0)
GO
INSERT INTO thanhtoan (sophieu, makcb, ngay, gio, makkn, t_bhtt, bschidinh) VALUES
 (N'D26001', N'2600000101', '2026-12-01 00:00:00', '2026-12-01 07:50:00', N'K04', 120000, N'1006'),
 (N'D26002', N'2600000102', '2026-12-01 00:00:00', '2026-12-01 07:55:00', N'K02', 60000, N'1006'),
 (N'D26003', N'2600000103', '2026-12-01 00:00:00', '2026-12-01 08:40:00', N'K04', 90000, N'1005'),
 (N'D26004', N'2600000104', '2026-12-01 00:00:00', '2026-12-01 09:50:00', N'K02', 30000, N'1006'),
 (N'D26005', N'2600000105', '2026-12-01 00:00:00', '2026-12-01 10:50:00', N'K04', 90000, N'1006'),
 (N'D26006', N'2600000106', '2026-12-01 00:00:00', '2026-12-01 07:30:00', N'K04', 150000, N'1005'),
 (N'D26007', N'2600000107', '2026-12-02 00:00:00', '2026-12-02 08:00:00', N'K02', 60000, N'1006'),
 (N'D26008', N'2600000108', '2026-12-01 00:00:00', '2026-12-01 07:50:00', N'K04', 30000, N'1006'),
 (N'D26009', N'2600000109', '2026-12-01 00:00:00', '2026-12-01 07:50:00', N'K04', 30000, N'1006'),
 (N'D26010', N'2600000110', '2026-12-01 00:00:00', '2026-12-01 07:45:00', N'K04', 30000, N'1006'),
 (N'P26011', N'2600000111', '2026-12-01 00:00:00', '2026-12-01 09:00:00', N'K02', 500000, N'1003'),
 (N'P26012', N'2600000111', '2026-12-01 00:00:00', '2026-12-01 10:50:00', N'K02', 80000, N'1003'),
 (N'D26012', N'2600000112', '2026-12-01 00:00:00', '2026-12-01 00:00:00', N'K02', 30000, N'1005'),
 (N'D26013', N'2600000113', '2026-11-30 00:00:00', '2026-11-30 23:45:00', N'K02', 30000, N'1006'),
 (N'D26014', N'2600000106', '2026-12-03 00:00:00', '2026-12-03 07:30:00', N'K04', 30000, N'1005'),
 (N'D26015', N'2600000104', '2026-12-03 00:00:00', '2026-12-03 07:40:00', N'K02', 30000, N'1006'),
 (N'K26020', N'2600000120', '2026-12-01 00:00:00', '2026-12-01 08:00:00', N'K03', 0, N'1005'),
 (N'K26021', N'2600000121', '2026-12-01 00:00:00', '2026-12-01 08:00:00', N'K03', 0, N'1005'),
 (N'K26022', N'2600000122', '2026-12-01 00:00:00', '2026-12-01 08:30:00', N'K03', 0, N'1005'),
 (N'K26023', N'2600000123', '2026-12-01 00:00:00', '2026-12-01 10:00:00', N'K03', 0, N'1006'),
 (N'K26024', N'2600000124', '2026-12-01 00:00:00', '2026-12-01 11:00:00', N'K03', 0, N'1006')
GO
INSERT INTO thanhtoanct (idtt, sophieu, mahh, tienbh, TTThau130) VALUES
 (N'ID001', N'D26001', N'HH01', 60000, N'G1'), (N'ID002', N'D26001', N'HH02', 60000, N'G1'), (N'ID003', N'D26002', N'HH01', 60000, N'G1'),
 (N'ID004', N'D26003', N'HH02', 60000, N'G1'), (N'ID005', N'D26003', N'HH03', 30000, N'G1'), (N'ID006', N'D26004', N'HH03', 30000, N'G1'),
 (N'ID007', N'D26005', N'HH01', 60000, N'G1'), (N'ID008', N'D26005', N'HH03', 30000, N'G1'), (N'ID009', N'D26006', N'HH01', 60000, N'G1'),
 (N'ID010', N'D26006', N'HH04', 40000, N'G1'), (N'ID011', N'D26006', N'HH06', 50000, N'G1'), (N'ID012', N'D26007', N'HH01', 60000, N'G1'),
 (N'ID013', N'D26008', N'HH03', 30000, N'G1'), (N'ID014', N'D26009', N'HH03', 30000, N'G1'), (N'ID015', N'D26010', N'HH03', 30000, N'G1'),
 (N'ID017', N'D26013', N'HH03', 30000, N'G1'), (N'ID018', N'D26012', N'HH03', 30000, N'G1'),
 (N'ID020', N'P26011', N'HH05', 500000, N'G1'), (N'ID021', N'P26012', N'HH07', 80000, N'G1'),
 (N'ID030', N'D26014', N'HH03', 30000, N'G1'), (N'ID031', N'D26015', N'HH03', 30000, N'G1'),
 (N'ID040', N'D26001', N'TH01', 15000, NULL), (N'ID041', N'D26001', N'TH02', 5000, NULL), (N'ID042', N'D26001', N'VT01', 3000, N'G2')
GO
INSERT INTO dalam (idtt, ngaygiobd, ngay, gio, manv, manvktv, InstrumentID, ailam) VALUES
 (N'ID001', '2026-12-01 08:00:00', '2026-12-01 00:00:00', '1900-01-01 08:10:00', N'1001', N'1002', N'M01', N'BS'),
 (N'ID002', '2026-12-01 08:05:00', '2026-12-01 00:00:00', '1900-01-01 08:20:00', N'1003', N'1004', N'M02', N'BS'),
 (N'ID003', '2026-12-01 08:05:00', '2026-12-01 00:00:00', '1900-01-01 08:12:00', N'1001', N'1002', N'M01', N'BS'),
 (N'ID004', '2026-12-01 09:00:00', '2026-12-01 00:00:00', '1900-01-01 09:03:00', N'1003', N'1004', N'M02', N'BS'),
 (N'ID005', '2026-12-01 09:10:00', '2026-12-01 00:00:00', '1900-01-01 09:20:00', N'1003', N'1004', N'M03', N'BS'),
 (N'ID006', '2026-12-01 10:30:00', '2026-12-01 00:00:00', '1900-01-01 10:40:00', N'1003', N'1004', N'M03', N'BS'),
 (N'ID007', '2026-12-01 11:20:00', '2026-12-01 00:00:00', '1900-01-01 11:10:00', N'1001', N'1002', N'M01', N'BS'),
 (N'ID008', '2026-12-01 23:50:00', '2026-12-02 00:00:00', '1900-01-01 00:05:00', N'1003', N'1004', N'M03', N'BS'),
 (N'ID009', '2026-12-01 13:00:00', '2026-12-01 00:00:00', '1900-01-01 13:10:00', N'1001', N'1002', N'M01', N'BS'),
 (N'ID010', '2026-12-01 08:03:00', '2026-12-01 00:00:00', '1900-01-01 08:06:00', N'1002', N'', NULL, N'KTV'),
 (N'ID011', '2026-12-01 14:00:00', '2026-12-01 00:00:00', '1900-01-01 14:20:00', N'1003', N'', NULL, N'BS'),
 (N'ID012', '2026-12-01 15:00:00', '2026-12-01 00:00:00', '1900-01-01 15:10:00', N'1001', N'1002', N'M01', N'BS'),
 (N'ID013', '2026-12-01 08:08:00', '2026-12-01 00:00:00', '1900-01-01 08:15:00', N'1001', N'', N'M03', N'BS'),
 (N'ID014', '2026-12-01 08:08:00', '2026-12-01 00:00:00', '1900-01-01 08:18:00', N'1001', N'', N'M03', N'BS'),
 (N'ID015', '2026-12-01 07:55:00', '2026-12-01 00:00:00', '1900-01-01 08:02:00', N'1001', N'', N'M03', N'BS'),
 (N'ID017', '2026-11-30 23:50:00', '2026-12-01 00:00:00', '1900-01-01 00:20:00', N'1005', N'', N'M03', N'BS'),
 (N'ID018', '2026-12-01 00:30:00', '2026-12-01 00:00:00', '1900-01-01 00:40:00', N'1003', N'1004', N'M03', N'BS'),
 (N'ID030', '2026-12-03 08:00:00', '2026-12-03 00:00:00', '1900-01-01 08:10:00', N'1002', N'1004', N'M03', N'BS'),
 (N'ID031', '2026-12-03 08:20:00', '2026-12-03 00:00:00', '1900-01-01 08:30:00', N'1003', N'1002', N'M03', N'BS')
GO
INSERT INTO ketquadichvu (idtt, ketqua, motaketqua) VALUES
 (N'ID001', N'Phổi sáng, không tổn thương', N'Hai phế trường sáng đều'), (N'ID002', N'Gan mật bình thường', N'Gan không to, nhu mô đều'),
 (N'ID003', N'Bóng tim không to', N'Hai phổi không thấy tổn thương'), (N'ID004', N'Thận phải ứ nước nhẹ', N'Đài bể thận phải giãn 12mm'),
 (N'ID005', N'', N'Nhịp xoang đều, tần số 80'), (N'ID006', N'Nhịp xoang', N'Không thấy dấu hiệu thiếu máu cơ tim'),
 (N'ID007', N'Gãy xương sườn 5 trái', N'Đường gãy xương sườn 5 cung bên'), (N'ID008', N'Nhịp nhanh xoang', N'Tần số 110 lần mỗi phút'),
 (N'ID009', N'Phổi bình thường', N'Không thấy hình ảnh bất thường'), (N'ID012', N'Tràn dịch màng phổi trái', N'Mờ góc sườn hoành trái'),
 (N'ID013', N'Nhịp xoang', N'Trục trung gian, không bất thường'), (N'ID014', N'Nhịp xoang', N'Sóng T bình thường ở các chuyển đạo'),
 (N'ID015', N'Nhịp xoang', N'Điện tim trong giới hạn bình thường'), (N'ID017', N'Rung nhĩ', N'Rung nhĩ đáp ứng thất nhanh'),
 (N'ID018', N'Nhịp xoang', N'Điện tim trong giới hạn bình thường'), (N'ID030', N'Nhịp xoang', N'Điện tim trong giới hạn bình thường'),
 (N'ID031', N'Nhịp xoang', N'Điện tim trong giới hạn bình thường')
GO
INSERT INTO ravien (makcb, gio) VALUES (N'2600000104', '2026-12-01 10:00:00')
INSERT INTO raviennt (makcb, gio) VALUES (N'2600000104', '2026-12-01 10:05:00')
INSERT INTO phauthuat (sophieu, sophieutt, mahh, ngaygiobdmo, ngaygioktmo, bcode) VALUES
 (N'T26001', N'P26011', N'HH05', '2026-12-01 09:30:00', '2026-12-01 10:30:00', NULL),
 (N'T26002', N'P26012', N'HH07', '2026-12-01 11:00:00', '2026-12-01 11:05:00', NULL)
INSERT INTO nguoithuchien (sophieu, manv) VALUES (N'T26001', N'1003'), (N'T26002', N'1004')
GO
INSERT INTO khambenh (makcb, manv, ngay, gio) VALUES
 (N'2600000120', N'1005', '2026-12-01 00:00:00', '2026-12-01 08:00:00'),
 (N'2600000121', N'1005', '2026-12-01 00:00:00', '2026-12-01 08:01:00'),
 (N'2600000122', N'1005', '2026-12-01 00:00:00', '2026-12-01 08:30:00'),
 (N'2600000123', N'1006', '2026-12-01 00:00:00', '2026-12-01 10:00:00'),
 (N'2600000124', N'1006', '2026-12-01 00:00:00', '2026-12-01 11:00:00')
INSERT INTO donthuoc (sophieu, ngay, gio) VALUES
 (N'K26020', '2026-12-01 00:00:00', '2026-12-01 08:20:00'), (N'K26021', '2026-12-01 00:00:00', '2026-12-01 08:50:00'),
 (N'K26022', '2026-12-01 00:00:00', '2026-12-01 09:10:00'), (N'K26023', '2026-12-01 00:00:00', '2026-12-01 10:10:00'),
 (N'K26024', '2026-12-01 00:00:00', '2026-12-01 11:10:00')
INSERT INTO thanhtoanrv (makcb, ngaytt, lock) VALUES
 (N'2600000120', '2026-12-01 08:40:00', N'1'), (N'2600000121', '2026-12-01 09:00:00', N'1'),
 (N'2600000122', '2026-12-01 09:20:00', N'1'), (N'2600000123', '2026-12-01 10:20:00', N'1'),
 (N'2600000124', '2026-12-01 11:30:00', N'0')
GO
INSERT INTO dmgiuong (magiuong, sogiuong, makk) VALUES
 (N'G01', N'01', N'K02'), (N'G02', N'02', N'K02'), (N'G03', N'03', N'K02'), (N'G04', N'04', N'K02'), (N'G05', N'05', N'K02')
INSERT INTO xepphonggiuong (makcb, magiuong, tungay, denngay, makk) VALUES
 (N'2600000102', N'G01', '2026-11-28 08:00:00', '2026-12-03 09:00:00', N'K02'),
 (N'2600000104', N'G02', '2026-11-30 10:00:00', NULL, N'K02'),
 (N'2600000106', N'G02', '2026-12-01 08:00:00', '2026-12-05 10:00:00', N'K02'),
 (N'2600000111', N'G03', '2026-12-03 08:00:00', NULL, N'K02')
INSERT INTO dangkythebhyt (makcb, mathe, maql, matinh, maquan, thutu) VALUES
 (N'2600000102', N'GD', N'4', N'79', N'79', N'7912345678'), (N'2600000104', N'HT', N'2', N'79', N'01', N'7900000001')
GO
