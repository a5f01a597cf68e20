-- Seed of the company database "Company" for a development start.

INSERT INTO __FiscalPeriod__ (Id, Name, SDate, EDate) VALUES (1, '1404', '2025-03-21', '2026-03-20')
GO
INSERT INTO __FiscalPeriod__ (Id, Name, SDate, EDate) VALUES (2, '1405', '2026-03-21', '2027-03-20')
GO

-- pomimprest: the fiscal periods' StartDate/EndDate, the default imprest type (no limits, paid
-- after consumption) and the users' names in the company database.
UPDATE __FiscalPeriod__ SET StartDate = SDate, EndDate = EDate
GO
INSERT INTO __PayImprestType__ (Id, AmountLimit, ArticleAmountLimit, UseRemAmount, RechargeDateLimit, RechargeRatioLimit, CloseDateLimit, PayType) VALUES (0, 0, 0, 1, 0, 0, 0, 1)
GO
INSERT INTO __Enroll__ (ugId, ugName, ugFlag) VALUES (1, 'admin', 0), (2, 'user2', 0)
GO
