-- Seed of the company database "Company" for a development start.

INSERT INTO __FiscalPeriod__ (Id, Name, SDate, EDate) VALUES (1, '1404', '2025-03-21', '2026-03-20')
GO
INSERT INTO __FiscalPeriod__ (Id, Name, SDate, EDate) VALUES (2, '1405', '2026-03-21', '2027-03-20')
GO
-- import
CREATE TABLE UDImportSample (
    Code int NULL,
    Name nvarchar(50) NULL,
    Amount float NULL,
    SessionId int NULL,
    ExcelRow int NULL
)
GO
