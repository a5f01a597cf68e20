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
-- acccust: a small accounts tree (codes of 1, 2 and 3 digits per level) in period 1.
INSERT INTO __CodeLength__ (LevelId, Length) VALUES (1, 1)
GO
INSERT INTO __CodeLength__ (LevelId, Length) VALUES (2, 2)
GO
INSERT INTO __CodeLength__ (LevelId, Length) VALUES (3, 3)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('1', 1, 'Assets', 1)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('101', 1, 'Cash', 2)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('102', 1, 'Receivables', 2)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel, FAccMode, CCMode, PrjMode) VALUES ('102001', 1, 'Customers', 3, 2, 1, 0)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('2', 1, 'Liabilities', 1)
GO
INSERT INTO __Account__ (FullId, FPId, Name, AccLevel, FAccMode) VALUES ('201', 1, 'Payables', 2, 1)
GO
INSERT INTO __DetailAcc__ (Id, FPId, Name, AccLevel) VALUES (1, 1, 'First customer', 4)
GO
INSERT INTO __CostCenter__ (Id, FPId, Name) VALUES (1, 1, 'Head office')
GO
INSERT INTO __Project__ (Id, FPId, Name) VALUES (1, 1, 'General')
GO
INSERT INTO __AccVsDetail__ (FullId, FAccId, FPId) VALUES ('102001', 1, 1)
GO
INSERT INTO __AccVsCC__ (FullId, CCId, FPId) VALUES ('102001', 1, 1)
GO

-- pomimprest: the fiscal periods' StartDate/EndDate, the default imprest type (no limits, paid
-- after consumption) and the users' names in the company database.
UPDATE __FiscalPeriod__ SET StartDate = SDate, EndDate = EDate
GO
INSERT INTO __PayImprestType__ (Id, AmountLimit, ArticleAmountLimit, UseRemAmount, RechargeDateLimit, RechargeRatioLimit, CloseDateLimit, PayType) VALUES (0, 0, 0, 1, 0, 0, 0, 1)
GO
INSERT INTO __Enroll__ (ugId, ugName, ugFlag) VALUES (1, 'admin', 0), (2, 'user2', 0)
GO

-- cartable: work item types and operation types (1, 2 and 17 are the system's own).
INSERT INTO __WFActivityType__ (Id, Name, TDesc, IsSys) VALUES (1, 'Letter', '', 0), (2, 'Request', '', 0), (3, 'System', '', 1)
GO
INSERT INTO __WFOperationType__ (Id, Name, DescIsReq, ODesc, DefOrder, DefHidden) VALUES
    (1, 'Sent', 0, '', 0, 1), (2, 'Referred', 0, '', 0, 1), (3, 'Done', 0, '', 1, 0), (4, 'Reply', 1, '', 2, 0), (17, 'Archived', 0, '', 0, 1)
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
