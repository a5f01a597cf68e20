-- A company (workspace) database: what the service reads and writes in each workspace.

CREATE TABLE __FiscalPeriod__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NOT NULL,
    SDate datetime NOT NULL,
    EDate datetime NOT NULL
)
GO
CREATE TABLE __Options__ (
    UserId int NOT NULL,
    Id int NOT NULL,
    OptionVal nvarchar(max) NULL
)
GO
CREATE TABLE __PayImprestUserAcc__ (
    UserId int NOT NULL,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0
)
GO
-- reports
-- User reports: each report (__URReport__) runs the procedure ProcName with its parameters
-- (__URReportParam__) and shows the columns registered for that procedure (__DbObj__,
-- __UserTablesFields__, __URUserTablesFieldsEx__); the other __UR*__ tables hold its commands,
-- validators, action queries, statistics, print reports, rights, look-ups and books.
CREATE TABLE __URReport__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    ProcName varchar(128) NULL,
    GroupId int NOT NULL DEFAULT 0,
    SysId int NOT NULL DEFAULT 0,
    HiddenFieldCount int NOT NULL DEFAULT 0,
    PrintType int NOT NULL DEFAULT 0,
    ReportName varchar(100) NULL,
    CRSReportId int NOT NULL DEFAULT 0,
    UniqueColIndex int NOT NULL DEFAULT 0,
    UniqueColIndex2 int NOT NULL DEFAULT 0,
    UniqueColIndex3 int NOT NULL DEFAULT 0,
    UniqueColIndex4 int NOT NULL DEFAULT 0,
    PageSize int NOT NULL DEFAULT 0,
    Columns varchar(max) NULL,
    DirectlyAccessible int NOT NULL DEFAULT 0,
    DblClickCommandIndex int NOT NULL DEFAULT 0,
    Modal int NOT NULL DEFAULT 0,
    CalcButton int NOT NULL DEFAULT 0,
    PDesc varchar(255) NULL,
    DbId int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT -1,
    SubFormId int NOT NULL DEFAULT 0,
    SysTag varchar(50) NULL,
    ParentReportId int NOT NULL DEFAULT 0,
    Title varchar(255) NULL,
    HelpPath varchar(255) NULL,
    FirstColStatus int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URReportParam__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL,
    SysName varchar(128) NULL,
    SysDataType varchar(30) NULL,
    SearchType int NOT NULL DEFAULT 0,
    LookupId int NOT NULL DEFAULT 0,
    DefValue varchar(255) NULL,
    CanGeneralize bit NOT NULL DEFAULT 0,
    GenericValue varchar(255) NULL,
    Hidden bit NOT NULL DEFAULT 0,
    PRIMARY KEY (ReportId, Id)
)
GO
CREATE TABLE __DbObj__ (
    DbObjId int NOT NULL PRIMARY KEY,
    ObjName varchar(128) NULL
)
GO
CREATE TABLE __UserTablesFields__ (
    DbObjId int NOT NULL,
    FieldNo int NOT NULL,
    FieldName varchar(128) NULL,
    FieldType int NOT NULL DEFAULT 0,
    FieldLen int NOT NULL DEFAULT 0,
    Decimal1 int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URUserTablesFieldsEx__ (
    DbObjId int NOT NULL,
    FieldName varchar(128) NULL,
    SqlDataType varchar(30) NULL,
    SqlDataSize int NOT NULL DEFAULT 0,
    ColumnFormat int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URActionQuery__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    RunPoint int NOT NULL DEFAULT 0,
    ProcName varchar(128) NULL
)
GO
CREATE TABLE __URActionQueryParam__ (
    ReportId int NOT NULL,
    ActionQueryId int NOT NULL,
    RunPoint int NOT NULL DEFAULT 0,
    Id int NOT NULL,
    SearchType int NOT NULL DEFAULT 0,
    ConstValue varchar(255) NULL,
    ValueSource int NOT NULL DEFAULT 0,
    SourceIndex int NOT NULL DEFAULT 0,
    SysDataType varchar(30) NULL
)
GO
CREATE TABLE __URCommand__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL,
    CommandType int NOT NULL DEFAULT 0,
    MsgText varchar(255) NULL,
    PDesc varchar(255) NULL,
    Conditional int NOT NULL DEFAULT 0,
    RightPos int NOT NULL DEFAULT 0,
    ActionQueryId int NOT NULL DEFAULT 0,
    EditorId int NOT NULL DEFAULT 0,
    ImportLayoutId int NOT NULL DEFAULT 0,
    ImportTblName varchar(128) NULL,
    PostRunCommandId int NOT NULL DEFAULT 0,
    IfElseFunc varchar(128) NULL,
    ParaValFunc varchar(128) NULL,
    DelProcName varchar(128) NULL,
    TableId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URArgument__ (
    ReportId int NOT NULL,
    CommandId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL,
    SysDataType varchar(30) NULL
)
GO
CREATE TABLE __URCmdValidator__ (
    ReportId int NOT NULL,
    CommandId int NOT NULL,
    Id int NOT NULL,
    ExOrder int NOT NULL DEFAULT 0,
    FuncName varchar(128) NULL,
    VBreaker bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URCmdValidatorParam__ (
    ReportId int NOT NULL,
    CommandId int NOT NULL,
    ValidatorId int NOT NULL,
    Id int NOT NULL,
    ConstValue varchar(255) NULL,
    ValueSource int NOT NULL DEFAULT 0,
    SourceIndex int NOT NULL DEFAULT 0,
    SysDataType varchar(30) NULL
)
GO
CREATE TABLE __URParamValidator__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    CallPoint int NOT NULL DEFAULT 0,
    ExOrder int NOT NULL DEFAULT 0,
    FuncName varchar(128) NULL,
    VBreaker bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URParamValidatorParam__ (
    ReportId int NOT NULL,
    ValidatorId int NOT NULL,
    Id int NOT NULL,
    ValueSource int NOT NULL DEFAULT 0,
    ConstValue varchar(255) NULL,
    SourceIndex int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URColumnStatControl__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    DisplayOrder int NOT NULL DEFAULT 0,
    Name varchar(100) NULL,
    AggFunc varchar(10) NULL,
    ColIndex int NOT NULL DEFAULT 0,
    FuncName varchar(128) NULL,
    ColumnFormat int NOT NULL DEFAULT 0,
    Decimal1 int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URColumnStatControlParam__ (
    ReportId int NOT NULL,
    StatCtrlId int NOT NULL,
    Id int NOT NULL,
    ValueSource int NOT NULL DEFAULT 0,
    ConstValue varchar(255) NULL,
    SourceIndex int NOT NULL DEFAULT 0,
    SysDataType varchar(30) NULL
)
GO
CREATE TABLE __URPrintReport__ (
    ReportId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL
)
GO
CREATE TABLE __URPrintReportParam__ (
    ReportId int NOT NULL,
    PrintReportId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL,
    Value varchar(255) NULL
)
GO
CREATE TABLE __URReportAccess__ (
    GroupId int NOT NULL,
    ReportId int NOT NULL,
    Rights varchar(64) NULL
)
GO
CREATE TABLE __URRightName__ (
    ReportId int NOT NULL,
    RightPos int NOT NULL,
    Name varchar(100) NULL
)
GO
CREATE TABLE __URSearchType__ (
    Id int NOT NULL PRIMARY KEY,
    SrcTable varchar(128) NULL,
    IDFieldName varchar(128) NULL,
    DisplayFieldName varchar(128) NULL,
    FPFieldName varchar(128) NOT NULL DEFAULT '',
    ExtraCondition varchar(255) NULL,
    IDNeedsQuote bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URLookup__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL
)
GO
CREATE TABLE __URLookupItem__ (
    LookupId int NOT NULL,
    Id int NOT NULL,
    ItemValue varchar(255) NULL,
    ItemText varchar(255) NULL
)
GO
CREATE TABLE __UserObj__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(128) NULL
)
GO
CREATE TABLE __UserTblFld__ (
    ObjId int NOT NULL,
    Id int NOT NULL,
    Name varchar(128) NULL,
    FldType int NOT NULL DEFAULT 0,
    Length int NOT NULL DEFAULT 0,
    DefVal varchar(255) NULL,
    PKey int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URObjEditor__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    Caption varchar(100) NULL,
    ObjId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URObjEditorCtl__ (
    EditorId int NOT NULL,
    Id int NOT NULL,
    DisplayOrder int NOT NULL DEFAULT 0,
    Caption varchar(100) NULL,
    LookupId int NOT NULL DEFAULT 0,
    FldId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URBook__ (
    Id int NOT NULL PRIMARY KEY,
    SysId int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT 0,
    TagId int NOT NULL DEFAULT 0,
    Name varchar(100) NULL,
    Selector1Name varchar(100) NULL,
    Selector2Name varchar(100) NULL,
    Selector3Name varchar(100) NULL,
    Selector4Name varchar(100) NULL,
    Selector1LookupId int NOT NULL DEFAULT 0,
    Selector2LookupId int NOT NULL DEFAULT 0,
    Selector3LookupId int NOT NULL DEFAULT 0,
    Selector4LookupId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __URBookReport__ (
    BookId int NOT NULL,
    Id int NOT NULL,
    ReportId int NOT NULL
)
GO
CREATE TABLE __CalendarEvents__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL
)
GO
CREATE TABLE __CalendarEventsSource__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    DefGroup int NOT NULL DEFAULT 0,
    DefAggFuncCallType int NOT NULL DEFAULT 0,
    DefAlertType int NOT NULL DEFAULT 0,
    DbId int NOT NULL DEFAULT 0,
    FuncName varchar(128) NULL,
    SysId int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __CalendarEventsUserColumn__ (
    CalendarId int NOT NULL,
    UserId int NOT NULL,
    Id int NOT NULL,
    EventsSourceId int NOT NULL,
    AggFuncCallType int NOT NULL DEFAULT 0,
    ColumnName varchar(100) NULL,
    AlertType int NOT NULL DEFAULT 0
)
GO
INSERT INTO __CalendarEvents__ (Id, Name) VALUES (0, 'Default')
GO
