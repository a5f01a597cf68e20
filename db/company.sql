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
