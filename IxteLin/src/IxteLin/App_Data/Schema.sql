-- The shop's own tables and the two inline table functions the site reads (T-SQL).
-- Built after the accounting system's tables (stubs/Database/accounting.sql), which it reads:
-- kala, Units, An_PartProperty, An_Mojodi, anbar.
-- Text is stored with Arabic ي and ك (Utils.DataAccess converts on the way in and out).

-- One row: the site's look, contact details and page texts.
CREATE TABLE sh_Setting (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  IsActiveWebsite bit NOT NULL DEFAULT 1,
  WebsiteName nvarchar(200) NULL,
  WebsiteColor nvarchar(20) NULL,
  WebsiteForColor nvarchar(20) NULL,
  WebsitePriceColor nvarchar(20) NULL,
  WebsiteLogo varbinary(max) NULL,
  WebsiteTel nvarchar(50) NULL,
  WebsiteDescription nvarchar(max) NULL,
  WebsiteEmail nvarchar(100) NULL,
  WebsiteAddress nvarchar(500) NULL,
  WebsiteTelegram nvarchar(200) NULL,
  WebsiteWhatsApp nvarchar(200) NULL,
  WebsiteInstagram nvarchar(200) NULL,
  WebsiteTwitter nvarchar(200) NULL,
  WebsitePrivacyContext nvarchar(max) NULL,
  WebsiteAboutUsTopContext nvarchar(max) NULL,
  WebsiteAboutUsBottomContext nvarchar(max) NULL,
  WebsiteShopType nvarchar(100) NULL
);

-- Home-page banners: IsSlideShow=1 for the slide show, else placed among the showcases by OrderView.
CREATE TABLE Sh_Banner (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  BannerImage varbinary(max) NULL,
  Url nvarchar(500) NULL,
  Alt nvarchar(200) NULL,
  OrderView bigint NOT NULL DEFAULT 0,
  IsSlideShow bit NOT NULL DEFAULT 0
);

-- Showcases and the products in them.
CREATE TABLE Sh_Vitrin (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NULL,
  ShowCount bigint NOT NULL DEFAULT 6,
  OrderView bigint NOT NULL DEFAULT 0,
  Url nvarchar(500) NULL,
  Template nvarchar(50) NULL,
  IsActive bit NOT NULL DEFAULT 1
);

CREATE TABLE Sh_VitrinDetails (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodeVitrin bigint NOT NULL,
  CoverImage varbinary(max) NULL,
  ShowPrice bit NOT NULL DEFAULT 1,
  CodeKala bigint NULL,
  CodeKalaGroup bigint NULL,
  OrderVitrinDetails bigint NOT NULL DEFAULT 0,
  CodePartProperty bigint NULL
);

-- Product categories: ParentCode NULL at the top; the storefront menu has three levels.
CREATE TABLE Sh_PartGroup (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NOT NULL,
  ParentCode bigint NULL,
  Picture varbinary(max) NULL
);

-- A product (kala.Code) in a category; a product sits in one category at most.
CREATE TABLE Sh_PartGroupLinkKala (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodePart bigint NOT NULL,
  CodePartGroup bigint NOT NULL
);

-- A site user's liked products (CodePart: the property combination, NULL for none).
CREATE TABLE Sh_FavoriteList (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  CodeKala bigint NOT NULL,
  CodePart bigint NULL,
  WebUserCode bigint NOT NULL
);

-- Remembered sign-ins: the SHA-256 (Text.CodeStringDotNet) of the random token in a visitor's Pass cookie, and whose it is.
CREATE TABLE Sh_LoginToken (
  Token nvarchar(64) NOT NULL PRIMARY KEY,
  MobileNo nvarchar(20) NOT NULL
);

CREATE TABLE Sh_Faq (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Question nvarchar(max) NULL,
  Answer nvarchar(max) NULL
);

CREATE TABLE Sh_ContactUs (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NULL,
  Tell nvarchar(50) NULL,
  Email nvarchar(100) NULL,
  Subject nvarchar(200) NULL,
  Description nvarchar(max) NULL,
  RegDate datetime NULL
);

-- One row per product, and per property combination of a product that has them
-- (CodePartProperty NULL for a product without properties); the combination's prices when it
-- has its own, else the product's (KalaNewPrice NULL: no discount); the product's shop category.
CREATE VIEW Vw_Sh_KalaPart AS
select k.Code AS Code, k.Name AS Name, k.Name AS NameKala,
       coalesce(p.Shenaseh, k.Shenaseh) AS Shenaseh, k.Shenaseh AS ShenasehKala,
       u.Name AS UnitName, k.CodeUnit AS CodeUnit, g.Name AS NameGroup, g.Code AS CodeGroup,
       k.Tozihat AS Tozihat, k.Model AS Model,
       coalesce(p.KalaPrice, k.KalaPrice) AS KalaPrice,
       case when p.KalaPrice is null then k.KalaNewPrice else p.KalaNewPrice end AS KalaNewPrice,
       k.TaxType AS TaxType, k.PicThumb AS PicThumb,
       p.Property01 AS Property01, p.Property02 AS Property02, p.Property03 AS Property03,
       p.Property04 AS Property04, p.Property05 AS Property05,
       k.NameProperty01 AS NameProperty01, k.NameProperty02 AS NameProperty02, k.NameProperty03 AS NameProperty03,
       k.NameProperty04 AS NameProperty04, k.NameProperty05 AS NameProperty05,
       p.Color01 AS Color01, p.Color02 AS Color02, p.Color03 AS Color03, p.Color04 AS Color04, p.Color05 AS Color05,
       p.Code AS CodePartProperty
  from kala k
  left join An_PartProperty p on p.CodeKala = k.Code
  left join Units u on u.Code = k.CodeUnit
  left join Sh_PartGroupLinkKala l on l.CodePart = k.Code
  left join Sh_PartGroup g on g.Code = l.CodePartGroup;

-- The products for fiscal year @Year, with the discount percent and the stock (Mojodi)
-- in the shop's store (anbar.AnbarType = 2).
CREATE FUNCTION dbo.Fn_Sh_KalaPart(@Year bigint) RETURNS TABLE AS RETURN (
select v.*,
       case when isnull(v.KalaNewPrice, 0) > 0 and v.KalaPrice > 0
            then (v.KalaPrice - v.KalaNewPrice) * 100 / v.KalaPrice else 0 end AS KalaTakhfifPersent,
       isnull((select sum(m.Mojodi) from An_Mojodi m inner join anbar a on a.Code = m.CodeAnbar
                where a.AnbarType = 2 and m.CodeKala = v.Code
                  and isnull(m.CodePartProperty, -1) = isnull(v.CodePartProperty, -1)), 0) AS Mojodi,
       @Year AS SalMali
  from Vw_Sh_KalaPart v
);

-- The showcases' product slots for fiscal year @Year, with the showcase's name, order and
-- template and the product's name, category, picture, prices and stock.
CREATE FUNCTION dbo.Fn_Sh_VitrinDetails(@Year bigint) RETURNS TABLE AS RETURN (
select vd.Code AS Code, vd.CodeVitrin AS CodeVitrin, vd.CoverImage AS CoverImage, vd.ShowPrice AS ShowPrice,
       vi.OrderView AS OrderVitrin, vd.OrderVitrinDetails AS OrderVitrinDetails,
       vi.Name AS VitrinName, vi.ShowCount AS ShowCount, vi.Url AS VitrinUrl, vi.Template AS Template,
       vi.IsActive AS IsActive,
       k.NameKala AS NameKala, k.PicThumb AS PicThumb, k.NameGroup AS NameGroupkala, k.CodeGroup AS CodeGroupKala,
       vd.CodeKala AS CodeKala, k.TaxType AS TaxType, k.KalaPrice AS KalaPrice, k.KalaNewPrice AS NewPrice,
       case when isnull(k.KalaNewPrice, 0) > 0 and k.KalaPrice > 0
            then (k.KalaPrice - k.KalaNewPrice) * 100 / k.KalaPrice else 0 end AS PercentA,
       isnull((select sum(m.Mojodi) from An_Mojodi m inner join anbar a on a.Code = m.CodeAnbar
                where a.AnbarType = 2 and m.CodeKala = vd.CodeKala
                  and isnull(m.CodePartProperty, -1) = isnull(vd.CodePartProperty, -1)), 0) AS Mojodi,
       vd.CodePartProperty AS CodePartProperty, @Year AS SalMali
  from Sh_VitrinDetails vd
 inner join Sh_Vitrin vi on vi.Code = vd.CodeVitrin
  left join Vw_Sh_KalaPart k on k.Code = vd.CodeKala and isnull(k.CodePartProperty, -1) = isnull(vd.CodePartProperty, -1)
);
