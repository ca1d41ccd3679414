-- Seed of the SQL Server stand-in, run through the stand-in itself when its data folder is
-- empty: a Lanlafen-like server with __Sys__ and two company databases.
CREATE DATABASE [__Sys__]
GO
CREATE DATABASE [Sanaye1403]
GO
CREATE DATABASE [Bahar1404]
GO
USE [__Sys__]
GO
CREATE TABLE [dbo].[__WorkSpace__] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(100) NOT NULL, [MdbPath] nvarchar(260) NOT NULL);
CREATE TABLE [dbo].[__TaxPayerWorkSpace__] ([WSId] int NOT NULL PRIMARY KEY REFERENCES [__WorkSpace__] ([Id]) ON DELETE CASCADE);
-- The first name is kept as a database with a non-Arabic collation hands it back: one
-- character for each byte of its Windows-1256 encoding.
INSERT INTO [dbo].[__WorkSpace__] VALUES (1, N'ÕäÇíÚ ÏÓÊí', N'C:\Lanlafen\Data\Sanaye1403.mdb');
INSERT INTO [dbo].[__WorkSpace__] VALUES (2, N'بهار', N'D:\Lanlafen\Bahar1404.mdb');
INSERT INTO [dbo].[__TaxPayerWorkSpace__] VALUES (1);
GO
USE [Sanaye1403]
GO
CREATE TABLE [dbo].[__CompanyInfo__] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(100) NOT NULL, [TaxMemory] nvarchar(6) NOT NULL);
INSERT INTO [dbo].[__CompanyInfo__] VALUES (1, N'صنایع دستی', N'A1B2C3');
CREATE TABLE [dbo].[__SPFactor__] ([Id] int NOT NULL PRIMARY KEY, [FPId] int NOT NULL, [FactorNo] int NOT NULL, [FactorDate] nvarchar(10) NOT NULL, [CustomerName] nvarchar(100), [TotalPrice] float NOT NULL);
CREATE TABLE [dbo].[__SPFactorItem__] ([Id] int NOT NULL PRIMARY KEY, [SPId] int NOT NULL REFERENCES [__SPFactor__] ([Id]) ON DELETE CASCADE, [StuffName] nvarchar(100) NOT NULL, [Amount] float NOT NULL, [Price] float NOT NULL);
CREATE TABLE [dbo].[__TaxPayersRepOps__] ([Id] int NOT NULL PRIMARY KEY, [SPId] int NOT NULL REFERENCES [__SPFactor__] ([Id]) ON DELETE CASCADE ON UPDATE CASCADE, [TaxId] nvarchar(22) NOT NULL, [Status] nvarchar(20) NOT NULL, [SDesc] nvarchar(400), [CreatDate] datetime NOT NULL, [UId] nvarchar(50), [RefNum] nvarchar(50), [FPId] int NOT NULL, [IrTaxId] nvarchar(50), [IsSandbox] int NOT NULL, [Ins] int NOT NULL, [inno] bigint);
INSERT INTO [dbo].[__SPFactor__] VALUES (1, 1, 1001, N'1403/01/15', N'فروشگاه ستاره', 1250000);
INSERT INTO [dbo].[__SPFactor__] VALUES (2, 1, 1002, N'1403/01/20', N'بازرگانی آرمان', 480000);
INSERT INTO [dbo].[__SPFactor__] VALUES (3, 2, 2001, N'1404/02/03', N'شرکت پارس', 3100000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (1, 1, N'فرش دستباف', 1, 1000000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (2, 1, N'گلیم', 5, 50000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (3, 2, N'سفال', 12, 40000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (4, 3, N'میناکاری', 2, 1550000);
GO
CREATE PROCEDURE [dbo].[GetFactorsOfPeriod] @FPId int
AS
SELECT [Id], [FactorNo], [CustomerName], [TotalPrice] FROM [dbo].[__SPFactor__] WHERE [FPId] = @FPId ORDER BY [Id]
GO
CREATE VIEW [dbo].[FactorTotals]
AS
SELECT f.[Id], f.[FactorNo], SUM(i.[Amount] * i.[Price]) AS [ItemsTotal] FROM [dbo].[__SPFactor__] f INNER JOIN [dbo].[__SPFactorItem__] i ON i.[SPId] = f.[Id] GROUP BY f.[Id], f.[FactorNo]
GO
CREATE FUNCTION [dbo].[FactorsAbove] (@MinTotal float)
RETURNS TABLE
AS
RETURN (SELECT [Id], [FactorNo], [TotalPrice] FROM [dbo].[__SPFactor__] WHERE [TotalPrice] > @MinTotal)
GO
CREATE FUNCTION [dbo].[FactorCount] (@FPId int)
RETURNS int
AS
BEGIN
    RETURN (SELECT COUNT(*) FROM [dbo].[__SPFactor__] WHERE [FPId] = @FPId)
END
GO
USE [Bahar1404]
GO
CREATE TABLE [dbo].[__CompanyInfo__] ([Id] int NOT NULL PRIMARY KEY, [Name] nvarchar(100) NOT NULL, [TaxMemory] nvarchar(6) NOT NULL);
INSERT INTO [dbo].[__CompanyInfo__] VALUES (1, N'بهار', N'D4E5F6');
CREATE TABLE [dbo].[__SPFactor__] ([Id] int NOT NULL PRIMARY KEY, [FPId] int NOT NULL, [FactorNo] int NOT NULL, [FactorDate] nvarchar(10) NOT NULL, [CustomerName] nvarchar(100), [TotalPrice] float NOT NULL);
CREATE TABLE [dbo].[__SPFactorItem__] ([Id] int NOT NULL PRIMARY KEY, [SPId] int NOT NULL REFERENCES [__SPFactor__] ([Id]) ON DELETE CASCADE, [StuffName] nvarchar(100) NOT NULL, [Amount] float NOT NULL, [Price] float NOT NULL);
CREATE TABLE [dbo].[__TaxPayersRepOps__] ([Id] int NOT NULL PRIMARY KEY, [SPId] int NOT NULL REFERENCES [__SPFactor__] ([Id]) ON DELETE CASCADE ON UPDATE CASCADE, [TaxId] nvarchar(22) NOT NULL, [Status] nvarchar(20) NOT NULL, [SDesc] nvarchar(400), [CreatDate] datetime NOT NULL, [UId] nvarchar(50), [RefNum] nvarchar(50), [FPId] int NOT NULL, [IrTaxId] nvarchar(50), [IsSandbox] int NOT NULL, [Ins] int NOT NULL, [inno] bigint);
INSERT INTO [dbo].[__SPFactor__] VALUES (1, 1, 1001, N'1403/01/15', N'فروشگاه ستاره', 1250000);
INSERT INTO [dbo].[__SPFactor__] VALUES (2, 1, 1002, N'1403/01/20', N'بازرگانی آرمان', 480000);
INSERT INTO [dbo].[__SPFactor__] VALUES (3, 2, 2001, N'1404/02/03', N'شرکت پارس', 3100000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (1, 1, N'فرش دستباف', 1, 1000000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (2, 1, N'گلیم', 5, 50000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (3, 2, N'سفال', 12, 40000);
INSERT INTO [dbo].[__SPFactorItem__] VALUES (4, 3, N'میناکاری', 2, 1550000);
GO
CREATE PROCEDURE [dbo].[GetFactorsOfPeriod] @FPId int
AS
SELECT [Id], [FactorNo], [CustomerName], [TotalPrice] FROM [dbo].[__SPFactor__] WHERE [FPId] = @FPId ORDER BY [Id]
GO
CREATE VIEW [dbo].[FactorTotals]
AS
SELECT f.[Id], f.[FactorNo], SUM(i.[Amount] * i.[Price]) AS [ItemsTotal] FROM [dbo].[__SPFactor__] f INNER JOIN [dbo].[__SPFactorItem__] i ON i.[SPId] = f.[Id] GROUP BY f.[Id], f.[FactorNo]
GO
CREATE FUNCTION [dbo].[FactorsAbove] (@MinTotal float)
RETURNS TABLE
AS
RETURN (SELECT [Id], [FactorNo], [TotalPrice] FROM [dbo].[__SPFactor__] WHERE [TotalPrice] > @MinTotal)
GO
CREATE FUNCTION [dbo].[FactorCount] (@FPId int)
RETURNS int
AS
BEGIN
    RETURN (SELECT COUNT(*) FROM [dbo].[__SPFactor__] WHERE [FPId] = @FPId)
END
GO
