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
