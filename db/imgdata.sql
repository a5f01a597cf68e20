-- The image database __ImgData__: pictures and attached files (their tables come with the attachments).

-- images
CREATE TABLE __Image__ (
    Id int NOT NULL PRIMARY KEY,
    ImageGuid uniqueidentifier NOT NULL,
    ImageData varbinary(max) NULL,
    Thumbnail varbinary(max) NULL,
    FileName varchar(255) NULL,
    Ext varchar(10) NULL,
    FileSize varchar(20) NULL,
    MCheckSum varchar(32) NULL,
    WsId int NOT NULL DEFAULT 0,
    SysId int NOT NULL DEFAULT 0,
    FormId int NOT NULL DEFAULT 0,
    SubFormId int NOT NULL DEFAULT 0,
    ObjectId int NOT NULL DEFAULT 0,
    ObjectFPId int NOT NULL DEFAULT 0,
    UserId int NOT NULL DEFAULT 0,
    UserName varchar(50) NULL,
    IDate datetime NULL,
    ITime datetime NULL,
    Title varchar(255) NULL,
    IDesc varchar(255) NULL
)
GO
