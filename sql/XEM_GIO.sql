-- Cơ sở dữ liệu của chương trình Xem giờ (tên trong config.sys): cấu hình, nhóm dịch vụ TT39,
-- danh sách hồ sơ lỗi 4750 và danh mục khoa. Các bảng theo máy (lbl_ProcessorId, ...BN,
-- temp_gio_kham) do chương trình tự tạo và xoá.
CREATE TABLE [dbo].[CAUHINH]([ten_cau_hinh] [nvarchar](100) NOT NULL, [cau_hinh] [nvarchar](500) NULL)
CREATE TABLE [dbo].[DM_TT39]([ma_dv] [nvarchar](50) NOT NULL, [MN_5937] [nvarchar](2) NULL, [bat_loi_trung] [nvarchar](1) NULL, [so_phut_lam] [nvarchar](3) NULL)
CREATE TABLE [dbo].[DS_HS_LOI]([MA_LK] [nvarchar](50) NOT NULL, [LOAI_HS] [nvarchar](20) NULL, [KHOA] [nvarchar](100) NULL, [NGAY_RV] [nvarchar](20) NULL, [LOI] [nvarchar](500) NULL, [LOI_4750] [nvarchar](MAX) NULL, [ngay] [datetime] NULL, [ngay_bo_loi] [datetime] NULL)
CREATE TABLE [dbo].[DM_KHOA_AX]([ma] [nvarchar](20) NOT NULL, [ten] [nvarchar](100) NULL)
GO
