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
CREATE TABLE __Transaction__ (
    Id int NOT NULL,
    FPId int NOT NULL,
    [Type] int NOT NULL DEFAULT 0,
    [Committed] int NOT NULL DEFAULT 0,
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

-- images: attachments (__BinAppendix__ itself is made in the pomimprest section above)
ALTER TABLE __BinAppendix__ ADD OldAppendixNo int NOT NULL DEFAULT 0
GO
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
