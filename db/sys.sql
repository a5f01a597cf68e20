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
-- import
CREATE TABLE __TWIProject__ (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    ProjectOrder smallint NOT NULL DEFAULT 0,
    Description nvarchar(150) NULL,
    SourceType tinyint NOT NULL DEFAULT 0,
    CodePage varchar(10) NULL,
    TextType tinyint NOT NULL DEFAULT 0,
    Separator varchar(10) NULL,
    FixedPattern nvarchar(150) NULL,
    Payroll bit NOT NULL DEFAULT 0,
    EnableLogs bit NOT NULL DEFAULT 0,
    ShowPreview bit NOT NULL DEFAULT 0,
    SheetOrder smallint NOT NULL DEFAULT 0,
    IgnoreTopRows smallint NOT NULL DEFAULT 0,
    DataRowsCount smallint NOT NULL DEFAULT 0,
    TempTableName varchar(50) NULL
)
GO
CREATE TABLE __TWIField__ (
    ProjectId int NOT NULL REFERENCES __TWIProject__ (Id) ON DELETE CASCADE,
    Id smallint NOT NULL,
    Name varchar(30) NOT NULL,
    DataType varchar(50) NULL,
    DataSize smallint NOT NULL DEFAULT 0,
    ConvertPersianNumbers bit NOT NULL DEFAULT 0,
    SourceValue tinyint NOT NULL DEFAULT 0,
    DefValue nvarchar(20) NULL,
    ExcelColumn varchar(2) NULL,
    IncStart smallint NOT NULL DEFAULT 1,
    IsMiladi bit NOT NULL DEFAULT 0,
    DateFormat varchar(10) NULL,
    ConvertCodePage bit NOT NULL DEFAULT 0,
    Description nvarchar(150) NULL,
    PRIMARY KEY (ProjectId, Id)
)
GO
CREATE TABLE __TWISQLScript__ (
    ProjectId int NOT NULL REFERENCES __TWIProject__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    ScriptType int NOT NULL DEFAULT 0,
    SpecialType tinyint NOT NULL DEFAULT 0,
    ScriptOrder smallint NOT NULL DEFAULT 0,
    SQL nvarchar(max) NULL,
    Description nvarchar(150) NULL,
    Ignorable bit NOT NULL DEFAULT 0,
    PRIMARY KEY (ProjectId, Id)
)
GO
CREATE TABLE __TWIParameter__ (
    ProjectId int NOT NULL REFERENCES __TWIProject__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    Name nvarchar(50) NOT NULL,
    FriendlyName nvarchar(150) NULL,
    ParameterType int NOT NULL DEFAULT 0,
    UserChangable bit NOT NULL DEFAULT 0,
    Value nvarchar(255) NULL,
    PRIMARY KEY (ProjectId, Id)
)
GO
CREATE TABLE __TWISession__ (
    ProjectId int NOT NULL,
    Id int NOT NULL PRIMARY KEY,
    FileName nvarchar(255) NULL,
    UserId int NOT NULL,
    UserName nvarchar(50) NULL,
    WorkspaceId int NOT NULL,
    WorkspaceName nvarchar(100) NULL,
    WorkspaceDbName nvarchar(100) NULL,
    Payroll bit NOT NULL DEFAULT 0,
    EnableLogs bit NOT NULL DEFAULT 0,
    SheetOrder int NOT NULL DEFAULT 0,
    IgnoreTopRows int NOT NULL DEFAULT 0,
    DataRowsCount int NOT NULL DEFAULT 0,
    FPId int NOT NULL,
    FPName nvarchar(50) NULL,
    StartTime datetime NOT NULL,
    LastUpdate datetime NOT NULL,
    EndTime datetime NULL,
    Milliseconds int NOT NULL DEFAULT 0,
    Stage int NOT NULL DEFAULT 0,
    CurrentStep nvarchar(255) NULL,
    Progress float NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    ExceptionString nvarchar(max) NULL
)
GO
CREATE TABLE __TWISessionParameterValue__ (
    ProjectId int NOT NULL,
    SessionId int NOT NULL REFERENCES __TWISession__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    ParameterName nvarchar(100) NOT NULL,
    ParameterValue nvarchar(max) NULL
)
GO
CREATE TABLE __TWIScriptLog__ (
    ProjectId int NOT NULL,
    SessionId int NOT NULL REFERENCES __TWISession__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    ScriptId int NOT NULL,
    ScriptDesc nvarchar(255) NULL,
    UnprocessedSQL nvarchar(max) NULL,
    ParamValues nvarchar(max) NULL,
    SQL nvarchar(max) NULL,
    StartTime datetime NULL,
    EndTime datetime NULL,
    Milliseconds int NOT NULL DEFAULT 0,
    Result int NOT NULL DEFAULT 0,
    Exception nvarchar(max) NULL
)
GO
CREATE TABLE __TWIImportLog__ (
    ProjectId int NOT NULL,
    SessionId int NOT NULL REFERENCES __TWISession__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    RowValues nvarchar(max) NULL,
    OtherValues nvarchar(max) NULL,
    InsertScript nvarchar(max) NULL,
    StartTime datetime NULL,
    EndTime datetime NULL,
    Milliseconds int NOT NULL DEFAULT 0,
    Result int NOT NULL DEFAULT 0,
    Exception nvarchar(max) NULL
)
GO
CREATE TABLE __TWIVerificationResult__ (
    ProjectId int NOT NULL,
    SessionId int NOT NULL REFERENCES __TWISession__ (Id) ON DELETE CASCADE,
    Id int NOT NULL,
    ScriptId int NOT NULL,
    ScriptDesc nvarchar(255) NULL,
    Result nvarchar(max) NULL,
    Ignored bit NOT NULL DEFAULT 0
)
GO
-- reports
-- The user's column widths of a form and print defaults of the report screens.
CREATE TABLE __ColumnWidths__ (
    UserId int NOT NULL,
    SysId int NOT NULL,
    FormId int NOT NULL,
    SubFormId int NOT NULL,
    Widths varchar(max) NULL
)
GO
CREATE TABLE __PrintVariantDefault__ (
    UserId int NOT NULL,
    ReportId int NOT NULL,
    PrintId int NOT NULL
)
GO
CREATE TABLE __PrintReportUserDefault__ (
    UserId int NOT NULL,
    KeyReportName varchar(100) NOT NULL,
    DefaultReportName varchar(100) NULL
)
GO
-- print
-- The layout variants of a print report besides its own layout (ILanlafenPrint.GetReportVariants).
CREATE TABLE __PrintReportVariant__ (
    KeyReportName varchar(100) NOT NULL,
    VariantName varchar(100) NOT NULL
)
GO
