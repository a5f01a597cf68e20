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
-- acccust
-- The accounts tree: __CodeLength__ gives each level's code length; an account's FullId is its
-- parent's FullId followed by its own level's digits. FAccMode/CCMode/PrjMode: 0 none,
-- 1 optional, 2 required.
CREATE TABLE __CodeLength__ (
    LevelId int NOT NULL PRIMARY KEY,
    Length int NOT NULL
)
GO
CREATE TABLE __Account__ (
    FullId varchar(20) NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    AccLevel int NOT NULL DEFAULT 0,
    FAccMode int NOT NULL DEFAULT 0,
    CCMode int NOT NULL DEFAULT 0,
    PrjMode int NOT NULL DEFAULT 0,
    PRIMARY KEY (FullId, FPId)
)
GO
CREATE TABLE __DetailAcc__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    AccLevel int NOT NULL DEFAULT 0,
    T1 varchar(50) NULL, T2 varchar(50) NULL, T3 varchar(50) NULL, T4 varchar(50) NULL,
    T5 varchar(50) NULL, T6 varchar(50) NULL, T7 varchar(50) NULL, T8 varchar(50) NULL,
    Debit float NOT NULL DEFAULT 0,
    Credit float NOT NULL DEFAULT 0,
    Budget float NOT NULL DEFAULT 0,
    CurrencyBudget float NOT NULL DEFAULT 0,
    CurrencyVal float NOT NULL DEFAULT 0,
    CurrencyId int NOT NULL DEFAULT 0,
    AccDesc varchar(255) NULL,
    LRes int NOT NULL DEFAULT 0,
    DRes float NOT NULL DEFAULT 0,
    TRes varchar(50) NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __CostCenter__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __Project__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __AccVsDetail__ (
    FullId varchar(20) NOT NULL,
    FAccId int NOT NULL,
    FPId int NOT NULL
)
GO
CREATE TABLE __AccVsCC__ (
    FullId varchar(20) NOT NULL,
    CCId int NOT NULL,
    FPId int NOT NULL
)
GO
CREATE TABLE __AccVsPrj__ (
    FullId varchar(20) NOT NULL,
    PrjId int NOT NULL,
    FPId int NOT NULL
)
GO
-- A user's or group's (ugId) accounts: when it has rows in a period, it uses only the accounts
-- under their AccCode.
CREATE TABLE __GrpAccAccess__ (
    ugId int NOT NULL,
    FPId int NOT NULL,
    AccCode varchar(20) NOT NULL DEFAULT '',
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    AccessType int NOT NULL DEFAULT 0
)
GO
-- Accounting documents (vouchers) and their lines.
CREATE TABLE __Transaction__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    SanadNo int NOT NULL DEFAULT 0,
    TDesc varchar(255) NULL,
    TDate datetime NULL,
    [Type] int NOT NULL DEFAULT 0,
    [Committed] int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __Article__ (
    Id int NOT NULL,
    TransId int NOT NULL,
    FPId int NOT NULL,
    AccountId varchar(20) NOT NULL,
    FAccId int NOT NULL DEFAULT 0,
    CostCenter int NOT NULL DEFAULT 0,
    Project int NOT NULL DEFAULT 0,
    Debit float NOT NULL DEFAULT 0,
    Credit float NOT NULL DEFAULT 0,
    ADesc varchar(255) NULL,
    PRIMARY KEY (Id, FPId)
)
GO
-- acccust: customers
CREATE TABLE __CustomerGroup__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __Customer__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    SubscriptionNo varchar(50) NULL,
    Credit float NOT NULL DEFAULT 0,
    Discount1 float NOT NULL DEFAULT 0,
    Discount2 float NOT NULL DEFAULT 0,
    PhoneNo varchar(50) NULL,
    MobileNo varchar(50) NULL,
    FaxNo varchar(50) NULL,
    EcCode varchar(50) NULL,
    Address varchar(255) NULL,
    Email varchar(100) NULL,
    CDesc varchar(255) NULL,
    GroupId int NOT NULL DEFAULT 0,
    GroupName varchar(100) NULL,
    Province varchar(50) NULL,
    City varchar(50) NULL,
    Zone varchar(50) NULL,
    [Type] int NOT NULL DEFAULT 0,
    Active int NOT NULL DEFAULT 1,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __CustomerAndUser__ (
    CustomerId int NOT NULL,
    UserId int NOT NULL,
    UserName varchar(50) NULL,
    FPId int NOT NULL
)
GO
-- Customers requested from the mobile app, waiting for (or given) the office's approval.
-- Status: 0 pending, 1 approved, 2 deleted; NeedSync 1: answered, not yet seen by the device.
CREATE TABLE __Android__Customer__ (
    Id int NOT NULL PRIMARY KEY,
    FPId int NOT NULL,
    UserId int NOT NULL,
    Name varchar(100) NULL,
    SubscriptionNo varchar(50) NULL,
    Credit float NOT NULL DEFAULT 0,
    Discount1 float NOT NULL DEFAULT 0,
    Discount2 float NOT NULL DEFAULT 0,
    PhoneNo varchar(50) NULL,
    MobileNo varchar(50) NULL,
    FaxNo varchar(50) NULL,
    EcCode varchar(50) NULL,
    Address varchar(255) NULL,
    Email varchar(100) NULL,
    CDesc varchar(255) NULL,
    GroupId int NOT NULL DEFAULT 0,
    GroupName varchar(100) NULL,
    Province varchar(50) NULL,
    City varchar(50) NULL,
    Zone varchar(50) NULL,
    [Type] int NOT NULL DEFAULT 0,
    Active int NOT NULL DEFAULT 1,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    [Check] int NOT NULL DEFAULT 0,
    NumberOfRequest int NOT NULL DEFAULT 1,
    PostDate datetime NULL,
    CheckDate datetime NULL,
    RequestOfCheck int NOT NULL DEFAULT 0,
    LatestTimeForRequestOfCheck datetime NULL,
    NeedSync int NOT NULL DEFAULT 0,
    CustomerId int NOT NULL DEFAULT 0
)
GO
-- The rows changed in the company database, for the devices' synchronisation.
CREATE TABLE __Android__LogTrigger__ (
    Id int NOT NULL PRIMARY KEY,
    TableName varchar(100) NOT NULL,
    LKey1 int NOT NULL DEFAULT 0,
    LKey2 int NOT NULL DEFAULT 0,
    LKey3 int NOT NULL DEFAULT 0,
    TKey1 varchar(50) NULL,
    TKey2 varchar(50) NULL,
    TKey3 varchar(50) NULL,
    LastModify datetime NOT NULL,
    Operation int NOT NULL DEFAULT 0,
    FPId int NOT NULL DEFAULT 0,
    OPDesc varchar(255) NULL,
    SubGroup int NOT NULL DEFAULT 0,
    Query varchar(max) NULL
)
GO
CREATE TABLE __Broker__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Name varchar(100) NULL,
    PhoneNo varchar(50) NULL,
    FaxNo varchar(50) NULL,
    Email varchar(100) NULL,
    EcCode varchar(50) NULL,
    Address varchar(255) NULL,
    ZipCode varchar(50) NULL,
    BDesc varchar(255) NULL,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CostAccId varchar(20) NULL,
    CostFAccId int NOT NULL DEFAULT 0,
    IncomeAccId varchar(20) NULL,
    IncomeFAccId int NOT NULL DEFAULT 0,
    CommissionPercent float NOT NULL DEFAULT 0,
    CommissionAmount float NOT NULL DEFAULT 0,
    CurrencyVal float NOT NULL DEFAULT 0,
    CurrencyId int NOT NULL DEFAULT 0,
    InitBal float NOT NULL DEFAULT 0,
    UserId int NOT NULL DEFAULT 0,
    SecId int NOT NULL DEFAULT 0,
    [Type] int NOT NULL DEFAULT 0,
    LRes int NOT NULL DEFAULT 0,
    DRes float NOT NULL DEFAULT 0,
    TRes varchar(50) NULL,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    CostCCId int NOT NULL DEFAULT 0,
    CostPrjId int NOT NULL DEFAULT 0,
    IncomeCCId int NOT NULL DEFAULT 0,
    IncomePrjId int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
-- Sales orders: one not yet committed is an open order against the customer's credit.
CREATE TABLE __SalesOrder__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    SONo int NOT NULL DEFAULT 0,
    SODate datetime NULL,
    [Committed] int NOT NULL DEFAULT 0,
    SOReference int NOT NULL DEFAULT 0,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    CustomerId int NOT NULL DEFAULT 0,
    Total float NOT NULL DEFAULT 0,
    Discount float NOT NULL DEFAULT 0,
    Expense float NOT NULL DEFAULT 0,
    SODesc varchar(255) NULL,
    UserId int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
-- Cheques: CType > 0 received, < 0 paid. Status: 0 not collected, 1 in collection, 2 collected,
-- 3 bounced, 4 bounced and paid in cash, 5 transferred, 6 paid in cash. IsTazmin: a guarantee.
CREATE TABLE __Check__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    CheckNo varchar(30) NULL,
    CType int NOT NULL DEFAULT 1,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    DueDate datetime NULL,
    Status int NOT NULL DEFAULT 0,
    IsTazmin int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO

-- pomimprest: production statistics (POM)
CREATE TABLE __POMShift__ (
    Id int NOT NULL PRIMARY KEY,
    Code int NOT NULL DEFAULT 0,
    Name varchar(50) NULL,
    Enable int NOT NULL DEFAULT 1
)
GO
CREATE TABLE __POMStation__ (
    Id int NOT NULL PRIMARY KEY,
    Code int NOT NULL DEFAULT 0,
    Name varchar(50) NULL
)
GO
CREATE TABLE __POMLayout__ (
    Id int NOT NULL PRIMARY KEY,
    Enable int NOT NULL DEFAULT 1
)
GO
CREATE TABLE __POMOperation__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL
)
GO
CREATE TABLE __POMBOM__ (
    Id int NOT NULL PRIMARY KEY,
    MerchId int NOT NULL,
    Status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE __POMProductionOrder__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    POrderNo int NOT NULL DEFAULT 0,
    POName varchar(100) NULL,
    LineId int NOT NULL DEFAULT 0,
    BOMId int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __POMProductionOrderOp__ (
    ProductionOrderId int NOT NULL,
    OPId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __POMProductionMethods__ (
    Id int NOT NULL PRIMARY KEY,
    ProductionOrderId int NOT NULL,
    IsActive int NOT NULL DEFAULT 1,
    FPId int NOT NULL
)
GO
CREATE TABLE __POMProductionOrderBOM__ (
    Id int NOT NULL PRIMARY KEY,
    ProductionOrderId int NOT NULL,
    StationId int NOT NULL,
    MerchId int NOT NULL,
    ProductionMethodId int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
CREATE TABLE __POMProductionOrderBOMOPC__ (
    Id int NOT NULL PRIMARY KEY,
    BOMId int NOT NULL,
    OPId int NOT NULL,
    OrdinalNo int NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
CREATE TABLE __POMProductInfo__ (
    Id int NOT NULL PRIMARY KEY,
    PInfoNo int NOT NULL,
    ShiftId int NOT NULL,
    StationId int NOT NULL,
    LayoutId int NOT NULL,
    DDate datetime NULL,
    SRDesc varchar(255) NULL,
    UserId int NOT NULL,
    UserName varchar(50) NULL,
    Status int NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
CREATE TABLE __POMProductInfoEndProduct__ (
    Id int NOT NULL PRIMARY KEY,
    ProductInfoId int NOT NULL,
    EndProductId int NOT NULL,
    OrderId int NOT NULL,
    LineId int NOT NULL DEFAULT 0,
    BOMEndProductId int NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
CREATE TABLE __POMProductInfoProduction__ (
    Id int NOT NULL PRIMARY KEY,
    ProductInfoId int NOT NULL,
    MerchId int NOT NULL,
    BOMProductionId int NOT NULL DEFAULT 0,
    UnitId int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    WasteAmount float NOT NULL DEFAULT 0,
    SRMDesc varchar(255) NULL,
    ProductOrderId int NOT NULL DEFAULT 0,
    EndProductBOMId int NOT NULL DEFAULT 0,
    FPId int NOT NULL,
    OPId int NOT NULL DEFAULT 0,
    PropertyId int NOT NULL DEFAULT 0,
    ProductionMethodId int NULL,
    Amount1 float NOT NULL DEFAULT 0,
    Amount2 float NOT NULL DEFAULT 0,
    IsBPFormula int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __POMProductInfoOutPutProduction__ (
    Id int NOT NULL PRIMARY KEY,
    ProductInfoId int NOT NULL,
    MerchId int NOT NULL,
    BOMProductionId int NOT NULL DEFAULT 0,
    UnitId int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    WasteAmount float NOT NULL DEFAULT 0,
    SRMDesc varchar(255) NULL,
    ProductOrderId int NOT NULL DEFAULT 0,
    EndProductBOMId int NOT NULL DEFAULT 0,
    FPId int NOT NULL,
    OPId int NOT NULL DEFAULT 0,
    PropertyId int NOT NULL DEFAULT 0,
    ProductionMethodId int NULL,
    Amount1 float NOT NULL DEFAULT 0,
    Amount2 float NOT NULL DEFAULT 0,
    IsBPFormula int NOT NULL DEFAULT 0,
    DestProductInfoId int NOT NULL DEFAULT 0,
    DestROId int NOT NULL DEFAULT 0,
    DestStationId int NOT NULL DEFAULT 0,
    DestStockId int NOT NULL DEFAULT 0
)
GO
-- A per-user scratch table; the code fills it with INSERT ... SELECT and no column list.
CREATE TABLE __TmpOperationsOrder__ (
    Id int NOT NULL,
    OPId int NOT NULL,
    OPName varchar(100) NULL,
    BOMId int NOT NULL,
    OrdinalNo int NOT NULL,
    UserId int NOT NULL
)
GO
CREATE TABLE __Merchandise__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    Code varchar(50) NOT NULL,
    Name varchar(100) NULL,
    UnitId int NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __Unit__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NULL
)
GO
CREATE TABLE __BinAppendix__ (
    SysId int NOT NULL,
    FormId int NOT NULL,
    SubFormId int NOT NULL DEFAULT 0,
    ObjectId int NOT NULL,
    ObjectFPId int NOT NULL,
    Id int NOT NULL,
    ImageId int NOT NULL DEFAULT 0,
    ImageGuid uniqueidentifier NULL,
    FileName varchar(255) NULL,
    Ext varchar(10) NULL,
    Title varchar(255) NULL,
    IDesc varchar(255) NULL,
    UserId int NOT NULL DEFAULT 0,
    UserName varchar(50) NULL,
    AuthorizedViewUserId int NOT NULL DEFAULT 0,
    IDate datetime NULL,
    ITime datetime NULL
)
GO

-- pomimprest: imprest (petty-cash advances)
-- The imprest code finds today's fiscal period by StartDate and EndDate.
ALTER TABLE __FiscalPeriod__ ADD StartDate datetime NULL
GO
ALTER TABLE __FiscalPeriod__ ADD EndDate datetime NULL
GO
CREATE TABLE __PayImprestType__ (
    Id int NOT NULL PRIMARY KEY,
    AmountLimit float NOT NULL DEFAULT 0,
    ArticleAmountLimit float NOT NULL DEFAULT 0,
    UseRemAmount bit NOT NULL DEFAULT 0,
    RechargeDateLimit int NOT NULL DEFAULT 0,
    RechargeRatioLimit float NOT NULL DEFAULT 0,
    CloseDateLimit int NOT NULL DEFAULT 0,
    PayType int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __PayImprest__ (
    Id int NOT NULL,
    ImprestNo int NOT NULL,
    PDate datetime NOT NULL,
    IType int NOT NULL DEFAULT 0,
    Amount float NOT NULL DEFAULT 0,
    UseRemAmount bit NOT NULL DEFAULT 0,
    AccId varchar(20) NOT NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    RechargeDateLimit int NOT NULL DEFAULT 0,
    RechargeRatioLimit float NOT NULL DEFAULT 0,
    PDesc varchar(255) NULL,
    UserId int NOT NULL DEFAULT 0,
    UseName varchar(50) NULL,
    EDate datetime NULL,
    ETime datetime NULL,
    VerifierId int NOT NULL DEFAULT 0,
    VerifierUserName varchar(50) NULL,
    ClosedUserId int NOT NULL DEFAULT 0,
    ClosedUserName varchar(50) NULL,
    ApproverId int NOT NULL DEFAULT 0,
    ApproverUserName varchar(50) NULL,
    CancelUserId int NOT NULL DEFAULT 0,
    CancelUseName varchar(50) NULL,
    FinalizeUserId int NOT NULL DEFAULT 0,
    FinalizeUserName varchar(50) NULL,
    CloseDateLimit int NOT NULL DEFAULT 0,
    PayType int NOT NULL DEFAULT 0,
    CurrencyVal float NOT NULL DEFAULT 0,
    CurrencyId int NOT NULL DEFAULT 0,
    FPId int NOT NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __PayImprestArticle__ (
    ImprestId int NOT NULL,
    Id int NOT NULL,
    Amount float NOT NULL DEFAULT 0,
    ADate datetime NULL,
    ADesc varchar(255) NULL,
    AType int NOT NULL DEFAULT 0,
    SPNo int NOT NULL DEFAULT 0,
    RODesc varchar(255) NULL,
    FTax float NOT NULL DEFAULT 0,
    UTax float NOT NULL DEFAULT 0,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    SDesc varchar(255) NULL,
    FPId int NOT NULL,
    SPId int NOT NULL DEFAULT 0,
    SPTasvieId int NOT NULL DEFAULT 0,
    PRIMARY KEY (ImprestId, Id, FPId)
)
GO
CREATE TABLE __PayImprestRemaining__ (
    ImprestId int NOT NULL,
    FPId int NOT NULL,
    Amount float NOT NULL DEFAULT 0
)
GO
CREATE TABLE __PayImprestRelPay__ (
    ImprestId int NOT NULL,
    FPId int NOT NULL,
    RelType int NOT NULL DEFAULT 0,
    PayId int NOT NULL
)
GO
CREATE TABLE __PayImprestBlockedAcc__ (
    AccId varchar(20) NOT NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __PayImprestLog__ (
    ImprestId int NOT NULL,
    Id int NOT NULL,
    PDesc varchar(255) NULL,
    UserId int NOT NULL,
    UserName varchar(50) NULL,
    OpDate datetime NULL,
    OpTime datetime NULL,
    FPId int NOT NULL
)
GO
CREATE TABLE __PayRcv__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    PDate datetime NOT NULL,
    PRIMARY KEY (Id, FPId)
)
GO
-- The company database's copy of the users' names.
CREATE TABLE __Enroll__ (
    ugId int NOT NULL PRIMARY KEY,
    ugName varchar(50) NOT NULL,
    ugFlag int NOT NULL DEFAULT 0
)
GO
CREATE FUNCTION [dbo].[__GetUserOption__] (@Id int, @UserId int) RETURNS varchar(255)
AS
BEGIN
    RETURN (SELECT OptionVal FROM __Options__ WHERE Id = @Id AND UserId = @UserId)
END
GO
-- The sum of an imprest's spending lines, leaving out the line @ExcludeId (0: none).
CREATE FUNCTION [dbo].[__PayImprestArticlesSum__] (@ImprestId int, @FPId int, @ExcludeId int) RETURNS float
AS
BEGIN
    RETURN (SELECT COALESCE(SUM(Amount), 0) FROM __PayImprestArticle__ WHERE ImprestId = @ImprestId AND FPId = @FPId AND Id <> @ExcludeId)
END
GO
-- geonotify
-- Geolocation (api/geolocation): places, customers' addresses, tours; brokers and their tours
-- (api/notification; __Broker__ is acccust's). Text columns keep the databases' code page (varchar).
CREATE TABLE __Android__Geolocation__ (
    Id int NOT NULL PRIMARY KEY,
    Latitude float NOT NULL DEFAULT 0,
    Longitude float NOT NULL DEFAULT 0,
    Province varchar(100) NULL,
    City varchar(100) NULL,
    Address varchar(500) NULL,
    MunicipalityZone int NOT NULL DEFAULT 0,
    InTrafficZone int NOT NULL DEFAULT 0,
    InOddEvenZone int NOT NULL DEFAULT 0,
    AccurateAddress varchar(500) NULL
)
GO
CREATE TABLE __Android__CustomerGeolocation__ (
    Id int NOT NULL PRIMARY KEY,
    CustomerId int NOT NULL,
    GeoLocationId int NOT NULL,
    UserId int NOT NULL DEFAULT 0,
    [Default] bit NOT NULL DEFAULT 0,
    Active int NOT NULL DEFAULT 1,
    FPId int NOT NULL
)
GO
CREATE TABLE __Android__Tour__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    CreateTime datetime NULL,
    StartTag varchar(200) NULL,
    SGId int NOT NULL DEFAULT 0,
    EndTag varchar(200) NULL,
    EGId int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    Active int NOT NULL DEFAULT 1,
    UserId int NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
CREATE TABLE __Android__TourCustomer__ (
    Id int NOT NULL PRIMARY KEY,
    TourId int NOT NULL,
    CustomerId int NOT NULL,
    AccId varchar(20) NULL,
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    CGId int NOT NULL DEFAULT 0,            -- __Android__CustomerGeolocation__.Id
    GeolocationId int NOT NULL DEFAULT 0,   -- read and cleared by api/geolocation/delete
    Active int NOT NULL DEFAULT 1,
    FPId int NOT NULL
)
GO
CREATE TABLE __Android__BrokerTour__ (
    Id int NOT NULL PRIMARY KEY,
    BrokerId int NOT NULL,
    TourId int NOT NULL,
    Status int NOT NULL DEFAULT 0,          -- BrokerTourStatus
    AssignTime datetime NULL,
    StartTime datetime NULL,
    EndTime datetime NULL,
    DocType int NOT NULL DEFAULT 0,
    Options varchar(max) NULL,
    UserId int NOT NULL DEFAULT 0,
    FPId int NOT NULL
)
GO
-- version
CREATE TABLE __Version__ (
    Version varchar(20) NOT NULL
)
GO
CREATE TABLE __URWebImportHistory__ (
    Id int NOT NULL PRIMARY KEY,
    WebVersion varchar(20) NOT NULL,
    WDate datetime NOT NULL,
    WTime datetime NOT NULL
)
GO
CREATE TABLE __URWebChangeLog__ (
    Id int NOT NULL PRIMARY KEY,
    ItemDate datetime NOT NULL,
    WebVersion varchar(20) NOT NULL,
    Description varchar(255) NULL,
    System varchar(50) NULL,
    XMLFileName varchar(100) NULL,
    Author varchar(50) NULL
)
-- dashboard
-- Each user's dashboard pages, the widgets (one row per widget of any kind, WidgetType: 0 report
-- chart, 1 account diagram, 2 merchandise sales, 3 ratio chart, 4 ratio gauge), the page each is
-- on, and each kind's own rows.
CREATE TABLE __WebDashboardPage__ (
    UserId int NOT NULL,
    Id int NOT NULL,
    Title nvarchar(100) NULL,
    PageOrder int NOT NULL DEFAULT 0,
    LayoutType varchar(10) NULL,
    PRIMARY KEY (UserId, Id)
)
GO
CREATE TABLE __WebDashboardWidget__ (
    Id int NOT NULL PRIMARY KEY,
    WidgetType int NOT NULL DEFAULT 0,
    WidgetOrder int NOT NULL DEFAULT 0,
    Title nvarchar(100) NULL,
    ReportId int NOT NULL DEFAULT 0,
    ChartType nvarchar(50) NULL,
    HorizColumnFieldNo int NOT NULL DEFAULT 0,
    HorizColumnFieldNo2 int NOT NULL DEFAULT -1,
    ChartDateGroupingMethod int NOT NULL DEFAULT 0,
    HorizontalAxisText nvarchar(255) NULL,
    DiagramId int NOT NULL DEFAULT 0,
    Shamsi bit NOT NULL DEFAULT 0,
    YearInLegends bit NOT NULL DEFAULT 0,
    OnlyCommitted int NOT NULL DEFAULT 0,
    ShowCode bit NOT NULL DEFAULT 0,
    Comparison bit NOT NULL DEFAULT 0,
    NoPrice bit NOT NULL DEFAULT 0,
    FormulaId int NOT NULL DEFAULT 0,
    DrillDownId int NOT NULL DEFAULT 0,
    BoundToPeriod bit NOT NULL DEFAULT 0,
    FractionDigits int NOT NULL DEFAULT 0,
    ColorField bigint NOT NULL DEFAULT 0,
    FPId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __WebDashboardPageWidget__ (
    UserId int NOT NULL,
    PageId int NOT NULL,
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE
)
GO
-- A report chart's parameter values, value columns, filter and sort expressions.
CREATE TABLE __WebDashboardURChartParamValue__ (
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    Value nvarchar(255) NULL
)
GO
CREATE TABLE __WebDashboardURChartVFieldNo__ (
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    FieldNo int NOT NULL,
    FieldName nvarchar(128) NULL,
    Color bigint NOT NULL DEFAULT 0
)
GO
CREATE TABLE __WebDashboardURChartFilterExp__ (
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    Expression nvarchar(max) NULL
)
GO
CREATE TABLE __WebDashboardURChartSortExp__ (
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    Expression nvarchar(max) NULL
)
GO
CREATE TABLE __WebDashboardMerchChartItem__ (
    Id int NOT NULL,
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    MerchId int NOT NULL,
    Color bigint NOT NULL DEFAULT 0
)
GO
-- A ratio widget's drill-down path: DrillDownId 0 narrows the period to StartDate..EndDate.
CREATE TABLE __WebDashboardDrillDownNode__ (
    WidgetId int NOT NULL REFERENCES __WebDashboardWidget__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    DrillDownId int NOT NULL DEFAULT 0,
    ValueId varchar(50) NULL,
    ValueName nvarchar(255) NULL,
    DateType int NOT NULL DEFAULT 0,
    StartDate datetime NULL,
    EndDate datetime NULL
)
GO
-- Account diagrams: FuId 0 balance, 1 debit turnover, 2 credit turnover, 3 net turnover; an item is
-- an account (FullId), else a detail account, cost centre or project (the first non-zero id).
CREATE TABLE __Diagram__ (
    DMCode int NOT NULL,
    FPId int NOT NULL,
    FuId int NOT NULL DEFAULT 0,
    Name varchar(100) NULL,
    DMDesc varchar(255) NULL,
    PRIMARY KEY (DMCode, FPId)
)
GO
CREATE TABLE __DiagramItems__ (
    DMCode int NOT NULL,
    FPId int NOT NULL,
    FullId varchar(20) NOT NULL DEFAULT '0',
    FAccId int NOT NULL DEFAULT 0,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0
)
GO
-- Financial ratios: FuncCode is a T-SQL expression of the value over @pFPId, @pUserId,
-- @pStartDate, @pEndDate and the drill-downs' @pDrillDown... parameters (NULL when not drilled).
-- A group sees the formulas listed for it in __FRFormulaAccess__ (user 1 sees all).
CREATE TABLE __FRFormula__ (
    Id int NOT NULL PRIMARY KEY,
    Active int NOT NULL DEFAULT 1,
    Name varchar(100) NULL,
    FDesc varchar(255) NULL,
    MinValue float NOT NULL DEFAULT 0,
    MaxValue float NOT NULL DEFAULT 0,
    FuncCode varchar(max) NULL
)
GO
CREATE TABLE __FRFormulaAccess__ (
    FormulaId int NOT NULL,
    GroupId int NOT NULL
)
GO
CREATE TABLE __FRFormulaDrillDown__ (
    FormulaId int NOT NULL,
    Id int NOT NULL,
    Name varchar(100) NULL,
    IsLayered int NOT NULL DEFAULT 0,
    BaseParam int NOT NULL DEFAULT 0,
    URSearchId int NOT NULL DEFAULT 0,
    URLookupId int NOT NULL DEFAULT 0,
    PRIMARY KEY (FormulaId, Id)
)
GO
-- Sales and purchase invoices (FactorType 1: sale) and their lines, for the merchandise charts.
CREATE TABLE __SPFactor__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    FactorNo int NOT NULL DEFAULT 0,
    FactorType int NOT NULL DEFAULT 1,
    CustomerId int NOT NULL DEFAULT 0,
    SPDesc varchar(255) NULL,
    Cancelled int NOT NULL DEFAULT 0,
    SPDate datetime NULL,
    PRIMARY KEY (Id, FPId)
)
GO
CREATE TABLE __SPArticle__ (
    SPId int NOT NULL,
    FPId int NOT NULL,
    Id int NOT NULL DEFAULT 0,
    MerchandiseId int NOT NULL,
    Amount float NOT NULL DEFAULT 0,
    UnitPrice float NOT NULL DEFAULT 0,
    DRes float NOT NULL DEFAULT 0
)
GO
-- A detail account's code: its Id.
CREATE FUNCTION [dbo].[GetFAccCode] (@FAccId int, @FPId int) RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CAST(Id AS varchar(20)) FROM __DetailAcc__ WHERE Id = @FAccId AND FPId = @FPId)
END
GO
-- cartable: the workflow (work items sent between users and groups, operations, folders,
-- attachments of documents and report rows).
CREATE TABLE __WFActivityType__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NOT NULL DEFAULT '',
    TDesc varchar(255) NULL,
    IsSys bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __WFOperationType__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NOT NULL DEFAULT '',
    DescIsReq bit NOT NULL DEFAULT 0,
    ODesc varchar(255) NULL,
    DefOrder int NOT NULL DEFAULT 0,
    DefHidden bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __WFActivity__ (
    Id int NOT NULL PRIMARY KEY,
    ANo int NOT NULL,
    ADate datetime NULL,
    ATime datetime NULL,
    FromId int NOT NULL DEFAULT 0,
    FromName varchar(50) NULL,
    SenderId int NOT NULL DEFAULT 0,
    SenderName varchar(50) NULL,
    Receivers varchar(max) NULL,
    CCReceivers varchar(max) NULL,
    TypeId int NOT NULL DEFAULT 0,
    Subject varchar(255) NULL,
    Content varchar(max) NULL,
    RefId int NOT NULL DEFAULT 0,
    RefType int NOT NULL DEFAULT 0,
    Priority int NOT NULL DEFAULT 1,
    Secret bit NOT NULL DEFAULT 0,
    Published bit NOT NULL DEFAULT 0,
    Archived bit NOT NULL DEFAULT 0,
    OpStatus int NOT NULL DEFAULT 1,        -- 0: an operation the sender has not seen
    SeqNumber int NOT NULL DEFAULT 0,
    CDate datetime NULL,
    CTime datetime NULL
)
GO
-- One row a receiver (group members each get their own, with the group's id and name).
CREATE TABLE __WFWorkItem__ (
    ActivityId int NOT NULL,
    Id int NOT NULL,
    ReceiverId int NOT NULL,
    ReceiverName varchar(50) NULL,
    GroupId int NOT NULL DEFAULT 0,
    GroupName varchar(50) NULL,
    RcvType int NOT NULL DEFAULT 0,         -- ActivityRcvType
    Status bit NOT NULL DEFAULT 0,          -- 1: seen
    OpStatus int NOT NULL DEFAULT 1,        -- 0: an operation the receiver has not seen
    FolderId int NOT NULL DEFAULT 0,
    LastVisitedOperationId int NOT NULL DEFAULT 0,
    PRIMARY KEY (ActivityId, Id)
)
GO
CREATE TABLE __WFOperation__ (
    ActivityId int NOT NULL,
    Id int NOT NULL,
    RefOpId int NOT NULL DEFAULT 0,
    TypeId int NOT NULL,
    FromId int NOT NULL DEFAULT 0,
    FromName varchar(50) NULL,
    UserId int NOT NULL,
    UserName varchar(50) NULL,
    IsPrivate bit NOT NULL DEFAULT 0,
    ODate datetime NULL,
    OTime datetime NULL,
    ODesc varchar(max) NULL,
    SeqNumber int NOT NULL DEFAULT 0,
    PRIMARY KEY (ActivityId, Id)
)
GO
CREATE TABLE __WFFolder__ (
    Id int NOT NULL PRIMARY KEY,
    Name varchar(50) NOT NULL,
    FDesc varchar(255) NULL,
    UserId int NOT NULL
)
GO
CREATE TABLE __WFAttachment__ (
    ActivityId int NOT NULL,
    Id int NOT NULL,
    Name varchar(255) NULL,
    AttachmentType int NOT NULL,            -- WFAttachmentType
    UserId int NOT NULL DEFAULT 0,
    UserName varchar(50) NULL,
    SysId int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT 0,
    SubFormId int NOT NULL DEFAULT 0,
    ObjFPId int NOT NULL DEFAULT 0,
    StoreId int NOT NULL DEFAULT 0,         -- a list's __WFKeyValueStore__
    ImageId int NOT NULL DEFAULT 0,
    ADate datetime NULL,
    ATime datetime NULL,
    ADesc varchar(255) NULL,
    PRIMARY KEY (ActivityId, Id)
)
GO
CREATE TABLE __WFArgument__ (
    ActivityId int NOT NULL,
    AttachmentId int NOT NULL,
    Id int NOT NULL,
    AName varchar(50) NULL,
    ADataType varchar(20) NULL,
    AValue varchar(255) NULL,
    PRIMARY KEY (ActivityId, AttachmentId, Id)
)
GO
CREATE TABLE __WFKeyValueStore__ (
    Id int NOT NULL PRIMARY KEY,
    Title varchar(255) NULL
)
GO
-- A tree of nodes: FormInfo, Fields (Field: Width, Format, DecimalPoint) and Records (Record: cells).
CREATE TABLE __WFKeyValue__ (
    StoreId int NOT NULL,
    Id int NOT NULL,
    ParentId int NOT NULL DEFAULT 0,
    KeyName varchar(255) NULL,
    RecordValue varchar(max) NULL,
    PRIMARY KEY (StoreId, Id)
)
GO
-- Activity ids handed out and not yet written.
CREATE TABLE __WFReserved__ (
    Id int NOT NULL PRIMARY KEY,
    UserId int NOT NULL DEFAULT 0
)
GO
ALTER TABLE __BinAppendix__ ADD OldAppendixNo int NOT NULL DEFAULT 0
GO

-- images: attachments (__BinAppendix__ is made in the pomimprest and cartable sections above)
CREATE PROCEDURE [dbo].[__BinAppendicesQuery__] @pSysId int, @pFormId int, @pSubFormId int, @pObjectId int, @pObjectFPId int, @pUserId int
AS
SELECT Title, IDesc, UserName, FileName, Ext,
       CASE WHEN @pUserId = -1 THEN 0 WHEN @pUserId = -2 THEN 1 WHEN AuthorizedViewUserId = 0 THEN 0 ELSE 1 END AS IsPrivate,
       IDate, ITime, UserId, ImageId, ImageGuid, Id
FROM __BinAppendix__
WHERE SysId = @pSysId AND FormId = @pFormId AND ObjectId = @pObjectId AND ObjectFPId = @pObjectFPId
  AND (@pSubFormId = -1 OR SubFormId = @pSubFormId)
  AND (@pUserId < 0 OR AuthorizedViewUserId = 0 OR UserId = @pUserId OR AuthorizedViewUserId = @pUserId)
ORDER BY Id
GO
