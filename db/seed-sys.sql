-- Seed of the system database for a development start: the administrator (user 1, password
-- "admin"), a user (user 2, password "user2") in the group "staff", and one workspace, "Company".

INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess, LastWSType, LastWSId, LastFPId)
VALUES (1, 'admin', 0, 'Administrator', '8c6976e5b5410415bde908bd4dee15dfb167a9c873fc4bb8a81f6f2ab448a918', 15, 0, 1, 1)
GO
INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess, LastWSType, LastWSId, LastFPId)
VALUES (2, 'user2', 0, 'User Two', '6025d18fe48abd45168528f18a82e265dd98d421a7084aa09f61b341703901a3', 2, 0, 1, 1)
GO
INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (100, 'staff', 1, 'Staff', NULL, 0)
GO
INSERT INTO __UserGroup__ (GroupId, UserId) VALUES (100, 2)
GO
INSERT INTO __WorkSpace__ (Id, Name, MdbPath, WSType, IsAndroid, PayImprest) VALUES (1, N'Company', 'Company', 0, 1, 1)
GO
INSERT INTO __WSAccess__ (WSId, ugId) VALUES (1, 100)
GO
-- acccust: the administrator is a mobile-app user of workspace 1 (the api/accounting and api/customerGroup routes need one).
INSERT INTO __AndroidUser__ (UserId, WSId, RoleId, Role) VALUES (1, 1, 0, 0)
GO

-- cartable: the group "staff" may use the whole cartable (work, referral, archive, folders).
INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES
    (100, 155, 5, '11111111111'), (100, 155, 6, '11111111111'), (100, 155, 7, '11111111111'), (100, 155, 8, '11111111111')
GO
