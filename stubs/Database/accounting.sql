-- Stand-in for the accounting system's tables in the shared SQL Server database (T-SQL subset
-- that stubs/StandIn translates to SQLite). The accounting system owns these; the shop reads them
-- (Fn_Sh_KalaPart, GetCurrentYear, GetTax, invoices) and the web-services stand-in writes invoices
-- and stock. Text is stored with Arabic ي and ك.

-- Fiscal years; Code is the Solar Hijri year. Start_DateM is stored as 'yyyy-MM-dd' and End_DateM
-- as 'yyyy-MM-dd 23:59:59', so that the site's "'yyyy-MM-dd' BETWEEN Start_DateM AND End_DateM"
-- holds on every day of the year, first and last included, compared as text or as datetime.
CREATE TABLE HS_SalMali (
  Code bigint PRIMARY KEY,
  Start_DateF nvarchar(10) NULL,
  End_DateF nvarchar(10) NULL,
  Start_DateM datetime NOT NULL,
  End_DateM datetime NOT NULL
);

-- Stores; AnbarType 2 is the web shop's store.
CREATE TABLE anbar (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NOT NULL,
  AnbarType bigint NOT NULL DEFAULT 1
);

CREATE TABLE Units (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(50) NOT NULL
);

-- Products. Shenaseh is the product's id text (ShenasehKala in the shop); NameProperty01..05 name
-- the properties its combinations (An_PartProperty) vary in; TaxType 2: VAT is added to the price,
-- 1: the price is final. KalaNewPrice is the discounted price, NULL when there is none.
CREATE TABLE kala (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NOT NULL,
  Shenaseh nvarchar(50) NOT NULL,
  CodeUnit bigint NOT NULL,
  Model nvarchar(100) NULL,
  Tozihat nvarchar(max) NULL,
  TaxType bigint NOT NULL DEFAULT 1,
  KalaPrice bigint NOT NULL DEFAULT 0,
  KalaNewPrice bigint NULL,
  PicThumb varbinary(max) NULL,
  NameProperty01 nvarchar(50) NULL,
  NameProperty02 nvarchar(50) NULL,
  NameProperty03 nvarchar(50) NULL,
  NameProperty04 nvarchar(50) NULL,
  NameProperty05 nvarchar(50) NULL
);

-- Property combinations of a product (colour and size, ...), each with its own id text and prices
-- (NULL prices: the product's).
CREATE TABLE An_PartProperty (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodeKala bigint NOT NULL,
  Shenaseh nvarchar(50) NOT NULL,
  Property01 nvarchar(50) NULL,
  Property02 nvarchar(50) NULL,
  Property03 nvarchar(50) NULL,
  Property04 nvarchar(50) NULL,
  Property05 nvarchar(50) NULL,
  Color01 nvarchar(20) NULL,
  Color02 nvarchar(20) NULL,
  Color03 nvarchar(20) NULL,
  Color04 nvarchar(20) NULL,
  Color05 nvarchar(20) NULL,
  KalaPrice bigint NULL,
  KalaNewPrice bigint NULL
);

-- Stock of a product (and combination; NULL for none) in a store.
CREATE TABLE An_Mojodi (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodeAnbar bigint NOT NULL,
  CodeKala bigint NOT NULL,
  CodePartProperty bigint NULL,
  Mojodi bigint NOT NULL DEFAULT 0
);

CREATE TABLE An_partPicture (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodeKala bigint NOT NULL,
  Picture varbinary(max) NULL
);

-- Sale invoices (header). FC_DateF: Solar Hijri date text; KhalesSanad: the net total;
-- WebUserCode: the shop's site user who ordered it.
CREATE TABLE Full_Factor_RizFactor (
  FC_Code bigint IDENTITY(1,1) PRIMARY KEY,
  FC_Number bigint NOT NULL,
  SalMali bigint NOT NULL,
  FC_DateF nvarchar(10) NOT NULL,
  FC_Time nvarchar(8) NULL,
  DocumentType bigint NULL,
  CodeCustomer bigint NULL,
  CustomerDesc nvarchar(200) NULL,
  CodeAnbar bigint NULL,
  WebUserCode bigint NULL,
  EtcTel nvarchar(50) NULL,
  Address nvarchar(500) NULL,
  Tozihat nvarchar(max) NULL,
  SumPrice bigint NOT NULL DEFAULT 0,
  SumDiscount bigint NOT NULL DEFAULT 0,
  SumTax bigint NOT NULL DEFAULT 0,
  SumToll bigint NOT NULL DEFAULT 0,
  KhalesSanad bigint NOT NULL DEFAULT 0,
  RegDate datetime NULL
);

-- Invoice lines.
CREATE TABLE RizFactor (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  FC_Code bigint NOT NULL,
  CodeKala bigint NOT NULL,
  CodePartProperty bigint NULL,
  CodeUnit bigint NULL,
  Amount decimal(18,2) NOT NULL,
  SumPrice bigint NOT NULL DEFAULT 0,
  Discount bigint NOT NULL DEFAULT 0,
  Tax bigint NOT NULL DEFAULT 0,
  Toll bigint NOT NULL DEFAULT 0,
  Tozihat nvarchar(500) NULL
);

-- Tax (Maliyat) and toll (Avarez) percentages per fiscal year and tax type (17: sales VAT).
CREATE TABLE AvarezMaliyatRate (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  SalMali bigint NOT NULL,
  TaxTypeCode bigint NOT NULL,
  Avarez decimal(18,2) NOT NULL DEFAULT 0,
  Maliyat decimal(18,2) NOT NULL DEFAULT 0
);

CREATE FUNCTION dbo.GetAvarezMaliyatValue(@Year bigint, @Code bigint) RETURNS TABLE AS RETURN (
select r.Avarez AS Avarez, r.Maliyat AS Maliyat
  from AvarezMaliyatRate r
 where r.SalMali = @Year and r.TaxTypeCode = @Code
);

-- Provinces (Ostan) and their cities (Shahr).
CREATE TABLE Cities (
  ShahrCode bigint PRIMARY KEY,
  Shahr nvarchar(100) NOT NULL,
  OstanCode bigint NOT NULL,
  Ostan nvarchar(100) NOT NULL
);
