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
-- reports
-- A user report for a development start: report 1 "Sample items" lists UDReportSample's rows
-- whose Amount is at least its one parameter (POST api/urreports/data with ParamValues ["0"]).
CREATE TABLE UDReportSample (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NULL,
    Amount float NULL
)
GO
INSERT INTO UDReportSample (Id, Name, Amount) VALUES (1, 'First', 100), (2, 'Second', 250)
GO
CREATE PROCEDURE UDReportSampleList @pMinAmount float AS SELECT Id, Name, Amount FROM UDReportSample WHERE Amount >= @pMinAmount ORDER BY Id
GO
INSERT INTO __URReport__ (Id, Name, ProcName, FormId, DirectlyAccessible, FirstColStatus) VALUES (1, 'Sample items', 'UDReportSampleList', -1, 1, 2)
GO
INSERT INTO __URReportParam__ (ReportId, Id, Name, SysName, SysDataType, SearchType, DefValue) VALUES (1, 1, 'Min amount', '@pMinAmount', 'float', 29, '0')
GO
INSERT INTO __DbObj__ (DbObjId, ObjName) VALUES (1, 'UDReportSampleList')
GO
INSERT INTO __UserTablesFields__ (DbObjId, FieldNo, FieldName, FieldType, FieldLen, Decimal1) VALUES (1, 1, 'Id', 1, 4, 0), (1, 2, 'Name', 3, 50, 0), (1, 3, 'Amount', 2, 8, 0)
GO
INSERT INTO __URUserTablesFieldsEx__ (DbObjId, FieldName, SqlDataType, SqlDataSize, ColumnFormat) VALUES (1, 'Id', 'int', 4, 0), (1, 'Name', 'varchar', 50, 0), (1, 'Amount', 'float', 8, 0)
GO
