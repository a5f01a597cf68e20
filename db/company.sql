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
-- geonotify
-- Geolocation (api/geolocation): places, customers' addresses, tours; brokers and their tours
-- (api/notification). Text columns keep the databases' code page (varchar).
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
CREATE TABLE __Broker__ (
    Id int NOT NULL,
    Name varchar(100) NULL,
    PhoneNo varchar(50) NULL,
    FaxNo varchar(50) NULL,
    Email varchar(100) NULL,
    EcCode varchar(50) NULL,
    Address varchar(500) NULL,
    ZipCode varchar(20) NULL,
    BDesc varchar(500) NULL,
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
    Type int NOT NULL DEFAULT 0,
    LRes int NOT NULL DEFAULT 0,
    DRes float NOT NULL DEFAULT 0,
    TRes varchar(100) NULL,
    FPId int NOT NULL,
    CCId int NOT NULL DEFAULT 0,
    PrjId int NOT NULL DEFAULT 0,
    CostCCId int NOT NULL DEFAULT 0,
    CostPrjId int NOT NULL DEFAULT 0,
    IncomeCCId int NOT NULL DEFAULT 0,
    IncomePrjId int NOT NULL DEFAULT 0
)
GO
