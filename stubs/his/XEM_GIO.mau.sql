-- Dữ liệu mẫu cho cơ sở dữ liệu của chương trình (stand-in cho dữ liệu thật của bệnh viện):
-- cấu hình HIS trỏ vào máy này (không có mã mở khoá), nhóm dịch vụ TT39, hồ sơ lỗi 4750, khoa.
INSERT INTO CAUHINH (ten_cau_hinh, cau_hinh) VALUES
 (N'ten_dang_nhap_cong', N'79001_BV'),
 (N'mat_khau_dang_nhap_cong', N'cong_bhxh_mau'),
 (N'Ten_cot_ma_dv', N'mabhyt'),
 (N'Ten_cot_ma_thuoc', N'dm.mabhyt'),
 (N'SERVER_HIS', N'localhost'),
 (N'USERNAME_HIS', N'sa'),
 (N'PASSWORD_HIS', N'Xemgio_2026'),
 (N'DATA_HIS', N'HIS_ST'),
 (N'phien_ban_HIS', N'3.0')
GO
INSERT INTO DM_TT39 (ma_dv, MN_5937, bat_loi_trung, so_phut_lam) VALUES
 (N'XQ01', N'2', N'1', N'0'),
 (N'SA01', N'2', N'1', N'10'),
 (N'DT01', N'2', N'2', N'5'),
 (N'XN01', N'1', N'0', N'0'),
 (N'PT01', N'3', N'1', N'30'),
 (N'TT01', N'3', N'2', N'15')
GO
INSERT INTO DM_KHOA_AX (ma, ten) VALUES (N'K04', N'Khoa Nội'), (N'K02', N'Khoa Ngoại'), (N'K05', N'Khoa Nhi')
GO
INSERT INTO DS_HS_LOI (MA_LK, LOAI_HS, KHOA, NGAY_RV, LOI, LOI_4750, ngay, ngay_bo_loi) VALUES
 (N'2600000101', N'NT', N'Khoa Nội', N'2026-12-01 09:30', N'Sai giờ y lệnh', N'XML3: giờ y lệnh dịch vụ XQ01 sau giờ ra viện', '2026-12-01 10:00:00', NULL),
 (N'2600000102', N'NT', N'Khoa Ngoại', N'2026-12-01 15:00', N'Thiếu mã bệnh kèm theo', N'XML1: thiếu mã bệnh kèm theo của hồ sơ', '2026-12-01 16:00:00', NULL),
 (N'2600000103', N'NGT', N'Khoa Nội', N'2026-12-02 08:15', N'Sai giờ y lệnh', N'XML3: giờ bắt đầu dịch vụ SA01 trước giờ chỉ định', '2026-12-02 09:00:00', '2026-12-02 10:00:00'),
 (N'2600000104', N'NT', N'Khoa Ngoại', N'2026-12-02 14:00', N'Trùng giờ thực hiện', N'XML3: cán bộ 1001 thực hiện trùng giờ', '2026-12-02 15:00:00', NULL),
 (N'2600000105', N'NT', N'Khoa Nội', N'2026-11-30 10:00', N'Sai giờ y lệnh', N'XML3: giờ kết thúc dịch vụ DT01 sau giờ ra viện', '2026-11-30 11:00:00', NULL)
GO
