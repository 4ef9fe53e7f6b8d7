-- Sample data for the example, after db/schema.sql: the service URLs point at the e-invoice stand-in on
-- 127.0.0.1:8090, started as the README says. Passwords are kept as BosBase's stand-in reads them (Base64).
INSERT INTO MD.sysparams VALUES
    ('einv_url', 'http://127.0.0.1:8090/[=SIGN]/PublishService.asmx', 79),
    ('einv_url1', 'http://127.0.0.1:8090/[=SIGN]/PortalService.asmx', 79),
    ('einv_url2', 'http://127.0.0.1:8090/[=SIGN]/BusinessService.asmx', 79);
INSERT INTO EINVInfo VALUES ('einv_timeout', '5000');
INSERT INTO MD.Company VALUES (1, 1, 'Công ty Xăng dầu Khu vực II', '15 Lê Duẩn, Quận 1, TP. Hồ Chí Minh', 2),
    (2, 2, 'Tổng công ty Xăng dầu', 'Hà Nội', NULL);
INSERT INTO POS VALUES (1, 'CH01', 'Cửa hàng xăng dầu số 1', '120 Nguyễn Trãi, Quận 5');
INSERT INTO WShift VALUES (10, extract(epoch from current_date)::bigint, 1);
INSERT INTO EINVSign VALUES ('0300555450-999', 'acct', 'YWNwYXNz', 'user', 'dXBhc3M=', NULL, 1);
INSERT INTO EINVSeri VALUES ('AA/20E', '01GTKT0/001', 1, 1, 1);
INSERT INTO TrTab (I, B, D, N, T, TT, ET, Fin, DstID, WaterClass, i2, i13, i14, i15, i16, i17)
    VALUES (1, 1, extract(epoch from localtimestamp)::bigint, 'HD000001', 'T1', 1, 3, 1, 1, '333001',
    extract(epoch from localtimestamp)::bigint, 'Công ty TNHH Vận tải Minh Phát', '0312345678', '5 Hai Bà Trưng, Quận 1', 'Trần Văn Minh', 'minhphat@example.com');
