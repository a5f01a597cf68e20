-- The system database __Sys__: users and groups, rights, workspaces, sessions, event log.

CREATE TABLE __Enroll__ (
    ugId int NOT NULL PRIMARY KEY,
    ugName varchar(50) NOT NULL,
    ugFlag int NOT NULL DEFAULT 0,          -- 0: a user; otherwise a group
    RealName varchar(100) NULL,
    Password varchar(64) NULL,              -- SHA-256 of the password, hex
    ServiceAccess int NOT NULL DEFAULT 0,   -- LanlafenServiceAccesType bits the user may sign in with
    LastWSType int NOT NULL DEFAULT 0,
    LastWSId int NOT NULL DEFAULT 0,
    LastFPId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __UserGroup__ (
    GroupId int NOT NULL,
    UserId int NOT NULL
)
GO
CREATE TABLE __Rights__ (
    ugId int NOT NULL,
    SubSystem int NOT NULL,
    FormId int NOT NULL,
    accessRight varchar(64) NOT NULL        -- '0'/'1' per AccessRightPos
)
GO
CREATE TABLE __WorkSpace__ (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    MdbPath varchar(128) NOT NULL,          -- the company database's name
    WSType int NOT NULL DEFAULT 0,          -- WorkspaceType
    IsAndroid bit NOT NULL DEFAULT 0,
    PayImprest bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE __WSAccess__ (
    WSId int NOT NULL,
    ugId int NOT NULL
)
GO
CREATE TABLE __UserSession__ (
    SessionId uniqueidentifier NOT NULL PRIMARY KEY,
    UserId int NOT NULL,
    AppName nvarchar(100) NULL,
    IpAddress varchar(64) NULL,
    LoginTime datetime NOT NULL,
    LastRenewal datetime NOT NULL,
    ValidUntil datetime NOT NULL,
    UserLoginMCheckSum varchar(64) NULL,
    Token nvarchar(max) NULL,
    ServiceAccessType int NOT NULL DEFAULT 0,
    Language varchar(10) NULL,
    CurrentWorkspaceId int NOT NULL DEFAULT 0,
    CurrentFPId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __EventLog__ (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserId int NOT NULL,
    WSId int NOT NULL DEFAULT 0,
    SubSystem int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT 0,
    ObjId int NOT NULL DEFAULT 0,
    ObjNo varchar(50) NULL,
    EventId int NOT NULL,
    EDesc varchar(255) NULL,
    EventDate datetime NULL,
    EventTime datetime NULL,
    LVal int NOT NULL DEFAULT 0,
    DVal float NOT NULL DEFAULT 0
)
GO
CREATE TABLE __AndroidUser__ (
    UserId int NOT NULL,
    WSId int NOT NULL,
    RoleId int NOT NULL DEFAULT 0,
    Role int NOT NULL DEFAULT 0
)
GO
CREATE TABLE __FCMUserToken__ (
    UserId int NOT NULL,
    DeviceInfo nvarchar(200) NULL,
    Token nvarchar(400) NOT NULL
)
GO
