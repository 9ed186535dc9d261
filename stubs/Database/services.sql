-- Stand-in for the data behind the two remote web services (ValtelixApi: the vendor's shop
-- registry and site users; ValtelixWeb: the accounting system's users, customers and the shop's
-- accounting settings). stubs/StandIn/WebServices.cs serves them. T-SQL subset as accounting.sql.

-- The vendor's registry of shops. FinishDate: Solar Hijri 'yyyy/MM/dd' end of the licence.
CREATE TABLE EShop (
  Id_Sanad bigint IDENTITY(1,1) PRIMARY KEY,
  Th_FullName nvarchar(200) NOT NULL,
  LockSerial nvarchar(50) NOT NULL,
  NickName nvarchar(50) NULL,
  LogoImage varbinary(max) NULL,
  FinishDate nvarchar(10) NULL,
  ShopType nvarchar(100) NULL
);

-- The shops' site users (one shop: LockSerial). PassWord is kept as typed.
CREATE TABLE WebUser (
  UserCode bigint IDENTITY(1,1) PRIMARY KEY,
  LockSerial nvarchar(50) NOT NULL,
  UserName nvarchar(50) NULL,
  PassWord nvarchar(100) NULL,
  MobileNo nvarchar(20) NOT NULL,
  FullName nvarchar(200) NULL,
  TelNo nvarchar(50) NULL,
  CodeShahr nvarchar(20) NULL,
  PassNo nvarchar(20) NULL,
  Email nvarchar(100) NULL,
  SavePlace nvarchar(100) NULL,
  Address nvarchar(500) NULL,
  BirthDate nvarchar(10) NULL,
  Reg_Date nvarchar(10) NULL,
  TmpId nvarchar(50) NULL,
  Application nvarchar(50) NULL,
  ParentCode bigint NOT NULL DEFAULT 0,
  CodeTarafH bigint NOT NULL DEFAULT 0,
  MoainNo bigint NOT NULL DEFAULT 0,
  TafsilNo bigint NOT NULL DEFAULT 0
);

-- The accounting system's customers (invoice parties).
CREATE TABLE Customer (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NOT NULL,
  FamilyName nvarchar(200) NULL,
  NationalCode nvarchar(20) NULL,
  MobileNo nvarchar(20) NULL,
  Tel nvarchar(50) NULL,
  Email nvarchar(100) NULL,
  Address nvarchar(500) NULL,
  PostalCode nvarchar(20) NULL,
  BirthDate nvarchar(10) NULL,
  CityCode bigint NULL,
  ProvinceCode bigint NULL,
  CustomerGroupCode bigint NOT NULL DEFAULT 0,
  TafsilGroupCode bigint NULL,
  TafsilId bigint NOT NULL DEFAULT 0,
  TafsilCode bigint NULL,
  IsCustomer bit NOT NULL DEFAULT 1,
  IsRealCustomer bit NOT NULL DEFAULT 1,
  Summery nvarchar(500) NULL
);

-- The accounting system's users; IsShopAdmin: may manage the web shop. EncryptedPass: PassWord is
-- stored coded (SHA-256 hex) rather than as typed.
CREATE TABLE AccUsers (
  UserCode bigint IDENTITY(1,1) PRIMARY KEY,
  UserName nvarchar(50) NOT NULL,
  PassWord nvarchar(100) NOT NULL,
  EncryptedPass bit NOT NULL DEFAULT 0,
  IsActiveUser bit NOT NULL DEFAULT 1,
  IsShopAdmin bit NOT NULL DEFAULT 0,
  UserMobile nvarchar(20) NULL
);

-- The shop's settings in the accounting system (one row): the sale document type, whether each
-- site user becomes a customer of their own (IsNewCorrespondent) in the given groups, or all sales
-- go to DefaultCustomer.
CREATE TABLE EShopSetting (
  Code bigint IDENTITY(1,1) PRIMARY KEY,
  Name nvarchar(200) NULL,
  DocumentType bigint NOT NULL DEFAULT 0,
  IsNewCorrespondent bit NOT NULL DEFAULT 0,
  DefaultCustomer bigint NOT NULL DEFAULT 0,
  DefaultCustomerGroup bigint NOT NULL DEFAULT 0,
  DefaultDetailAccountGroup bigint NOT NULL DEFAULT 0
);
