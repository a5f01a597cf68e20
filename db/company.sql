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
