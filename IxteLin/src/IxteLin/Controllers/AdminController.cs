/*
 * Serves the shop's admin panel: views for settings, categories, showcase groups ("vitrines"),
 * banners, FAQ and contact messages, plus JSON actions that read and write the Sh_* tables through
 * DataAccess. Grid actions pass the client's filter string through GetCriteriaFromGrid and
 * GetFilterType, which turn it into a SQL WHERE clause before paging and sorting. Actions that
 * change categories call ReloadMenuProductList, and SaveSetting reloads the settings row. Both
 * refresh per-shop caches in StaticManager, keyed by ConfigManager.NickName, so other pages see
 * the change. Admin login asks a remote web API and records the result in the session flag that
 * Login checks.
 */
using IxteLin.Dal;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;
using IxteLin.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Utils;
using ApiManager = IxteLin.Utils.ApiManager;

namespace IxteLin.Controllers
{
    public class AdminController : BaseController
    {

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult FaqList()
        {
            return View();
        }

        /// <summary>
        /// Loads the first sh_Setting row, then replaces its IsActiveWebsite with the IsActive flag
        /// from the remote EShop setting call. Any failure, including First() on an empty table or
        /// a failed API call, clears the stored session id and sends the user to Login.
        /// </summary>
        public ActionResult Setting()
        {
            try
            {
                var modelSetting =
                    DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(), "select * from sh_Setting")
                        .First();

                string secretKey = StaticManager.GetSessionId();
                var webApiResult = AppTools.ExecuteWebApi<EShopConfigSetting>(ApiManager.ValtelixWeb.GetEShopSetting, secretKey: secretKey);
                modelSetting.IsActiveWebsite = webApiResult.IsActive;
                return View(modelSetting);
            }
            catch (Exception)
            {
                StaticManager.ClearSessionId();
                return RedirectToAction("Login");
            }
        }

        public ActionResult Vitrine()
        {
            return View();
        }


        public ActionResult ContactUsList()
        {
            return View();
        }

        /// <summary>
        /// Selects only the privacy column, so the other SettingModel properties keep their
        /// defaults. First() throws if sh_Setting has no row.
        /// </summary>
        public ActionResult PrivacyContext()
        {
            SettingModel modelSetting = DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(),
                "select WebsitePrivacyContext from sh_Setting").First();
            return View(modelSetting);
        }

        public ActionResult AboutUsContext()
        {
            SettingModel modelSetting = DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(),
                "select WebsiteAboutUsTopContext,WebsiteAboutUsBottomContext from sh_Setting").First();
            return View(modelSetting);
        }

        public ActionResult ProductCategoryList()
        {
            return View();
        }

        /// <summary>
        /// A category picture is loaded only when the query has depth 3 and a code. A code that
        /// isn't numeric becomes -1 through ToLong(-1). When no picture is found, the view gets an
        /// empty PictureModel.
        /// </summary>
        public ActionResult ProductCategoryDefine()
        {
            PictureModel picture = new PictureModel();
            if (GetQuery("depth") == "3" && Text.IsNotEmpty(GetQuery("code")))
            {
                var result = DataAccess.GetSqlResult(DataModule.GetConnection(), "select Picture from Sh_PartGroup where Code =@Code", new { Code = GetQuery("code").ToLong(-1) });
                if (result != null)
                {
                    picture.Picture = (byte[])result;
                }
            }
            return View(picture);
        }

        public ActionResult BannerDefine()
        {
            BannerModel banner = new BannerModel();
            return View(banner);
        }

        /// <summary>
        /// Builds one list of active vitrines and of non-slideshow banners, sorted by their shared
        /// OrderView. Slideshow banners go into a separate list.
        /// </summary>
        public ActionResult Layouting()
        {
            var vitrineList = DataAccess.GetTempDataSet<AdminVitrinModel>(DataModule.GetConnection(), "select * from Sh_Vitrin Where IsActive=1");
            var bannerList = DataAccess.GetTempDataSet<BannerModel>(DataModule.GetConnection(), "select * from Sh_Banner");

            var vitrine = new List<VitrinModel>();

            // A banner entry gets VitrinCode -1 and a vitrine entry gets BannerCode -1. That -1 is
            // how the view can tell which kind each merged entry is.
            foreach (var banner in bannerList.Where(x => !x.IsSlideShow).ToList())
            {
                vitrine.Add(new VitrinModel { VitrinOrder = banner.OrderView, VitrinCode = -1, BannerCode = banner.Code, BannerImage = banner.BannerImage, VitrinUrl = banner.Url, VitrinName = banner.Alt });
            }
            vitrine.AddRange(vitrineList.Select(x => new VitrinModel { BannerCode = -1, VitrinName = x.Name, VitrinOrder = x.OrderView, VitrinCode = x.Code, Template = x.Template }));
            // Banners and vitrines share one ordering sequence, because SaveVitrine numbers both
            // kinds from the same loop index. For example, banner 2 falls between vitrines 1 and
            // 3.
            vitrine = vitrine.OrderBy(x => x.VitrinOrder).ToList();

            var model = new IndexViewModel();
            model.Vitrine = vitrine;
            model.SlideShow = bannerList.Where(x => x.IsSlideShow).ToList();
            return View(model);
        }

        /// <summary>
        /// Lists active vitrines first and then inactive ones, each group in OrderView order.
        /// </summary>
        public ActionResult ShowAllVitrine()
        {
            var model = DataAccess.GetTempDataSet<AdminVitrinModel>(DataModule.GetConnection(), "select * from Sh_Vitrin Order by IsActive Desc,OrderView");
            return View(model);
        }

        public ActionResult ReorderVitrine()
        {
            return View();
        }


        /// <summary>
        /// Sends an admin who is already logged in straight to the panel index.
        /// </summary>
        public ActionResult Login()
        {
            if (SessionManager.IsLoginAdmin)
                return RedirectToAction("index");
            return View();
        }

        /// <summary>
        /// Throws when either field is empty. Otherwise it asks the remote IsEShopAdmin API whether
        /// these credentials may use the panel, sending the password after CodeStringDotNet.
        /// </summary>
        [HttpPost]
        public JsonNetResult LoginAdmin(string userName, string passWord)
        {
            if (Text.IsEmpty(userName) || Text.IsEmpty(passWord))
                throw new Exception("نام کاربری یا کلمه عبور وارد نشده است");

            string secretKey = StaticManager.GetSessionId();
            var webApiResult = AppTools.ExecuteWebApi<bool>(ApiManager.ValtelixWeb.IsEShopAdmin, new { userName, passWord = passWord.CodeStringDotNet() }, secretKey);

            // A result that can't be read as a boolean counts as false through the fallback, so
            // only an explicit true logs the user in.
            if (!Text.ToBool(webApiResult, false))
                throw new Exception("نام کاربری/کلمه عبور اشتباه است و یا اینکه اجازه دسترسی به پنل میریت فروشگاه را ندارید");

            // This session flag is the one Login checks and that ExitLoginAdmin removes.
            SessionManager.IsLoginAdmin = true;
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ExitLoginAdmin()
        {
            SessionManager.Remove("IsLoginAdmin");
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult SaveCategory(string name, int? parentCode, string picture)
        {
            if (Text.IsEmpty(name))
                throw new Exception("عنوان، وارد نشده است");
            if (parentCode == -1)
                parentCode = null;

            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "insert into Sh_PartGroup(Name,ParentCode,Picture) VALUES(@Name,@ParentCode," +
                (Text.IsNotEmpty(picture) ? "@Picture" : "null") + ")"
                , new { Name = name, ParentCode = parentCode, Picture = picture != null ? Text.FromBase64String(picture) : null });

            // Refreshes the cached category list so menus show the new group without a restart.
            ReloadMenuProductList();
            return Json(true);
        }

        /// <summary>
        /// An empty picture argument writes null, so saving without a picture clears any stored
        /// one.
        /// </summary>
        [HttpPost]
        public JsonNetResult EditCategory(string name, int code, string picture)
        {
            if (Text.IsEmpty(name))
                throw new Exception("عنوان، وارد نشده است");

            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "update Sh_PartGroup set Name=@Name, Picture=" + (Text.IsNotEmpty(picture) ? "@Picture" : "null") + " where Code=@Code"
                , new { Name = name, Code = code, Picture = picture != null ? Text.FromBase64String(picture) : null });

            ReloadMenuProductList();
            return Json(true);
        }

        /// <summary>
        /// Removes only the Sh_PartGroup row, then refreshes the menu cache.
        /// </summary>
        [HttpPost]
        public JsonNetResult DeleteCategory(int code)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "delete from Sh_PartGroup where Code=@Code", new { Code = code });

            ReloadMenuProductList();
            return Json(true);
        }


        /// <summary>
        /// Pages kala rows from Fn_Sh_KalaPart for the current year that are not linked to any
        /// category, so each kala is offered only until it joins one group.
        /// </summary>
        [HttpPost]
        public JsonNetResult LoadGridUnSelectedKalaCategory(string filter, string sort, int pageNo)
        {
            var currentYear = HomeController.GetCurrentYear();
            filter = GetCriteriaFromGrid(filter);
            var data = DataAccess.GetTempDataSet<PartGroupLinkKalaModel>(DataModule.GetConnection(),
                "select CodePart=kp.code, kp.NameKala, kp.KalaPrice, kp.KalaNewPrice, kp.Mojodi from " +
                "Fn_Sh_KalaPart(" + currentYear + ") Kp where Kp.Code not in (select CodePart from Sh_PartGroupLinkKala)", pageNo, sort, filter);
            // GetTax returns a pair whose two items both go into the display price methods. Price
            // then takes the new price when it is positive, else the regular price. For example,
            // KalaNewPrice 0 and KalaPrice 1200 give Price 1200.
            var tax = HomeController.GetTax(currentYear);
            foreach (var item in data)
            {
                item.KalaPrice = item.DisplayKalaPrice(tax.Item1, tax.Item2);
                item.KalaNewPrice = item.DisplayKalaNewPrice(tax.Item1, tax.Item2);
                item.Price = item.KalaNewPrice > 0 ? item.KalaNewPrice : item.KalaPrice;
            }
            return Json(data, true);
        }

        /// <summary>
        /// Same price handling as the unselected grid, but limited to kala linked to codeCategory
        /// through Sh_PartGroupLinkKala.
        /// </summary>
        [HttpPost]
        public JsonNetResult LoadGridSelectedKalaCategory(long codeCategory, string filter, string sort, int pageNo)
        {
            var currentYear = HomeController.GetCurrentYear();
            filter = GetCriteriaFromGrid(filter);
            var data = DataAccess.GetTempDataSet<PartGroupLinkKalaModel>(DataModule.GetConnection(),
                "select CodePart=kp.code, kp.NameKala, kp.KalaPrice, kp.KalaNewPrice, kp.Mojodi from " +
                "Fn_Sh_KalaPart(" + currentYear + ") Kp where Kp.Code in (select CodePart from Sh_PartGroupLinkKala where CodePartGroup=@CodeCategory)",
                pageNo, sort, filter, null, new { CodeCategory = codeCategory });
            var tax = HomeController.GetTax(currentYear);
            foreach (var item in data)
            {
                item.KalaPrice = item.DisplayKalaPrice(tax.Item1, tax.Item2);
                item.KalaNewPrice = item.DisplayKalaNewPrice(tax.Item1, tax.Item2);
                item.Price = item.KalaNewPrice > 0 ? item.KalaNewPrice : item.KalaPrice;
            }
            return Json(data, true);
        }

        /// <summary>
        /// A codeKala of -1 links every kala that has no category yet to codeCategory in one
        /// statement. Any other value links just that kala, and only if it is still unlinked, so
        /// repeating the call adds nothing.
        /// </summary>
        [HttpPost]
        public JsonNetResult AddProductCategory(long codeCategory, long codeKala)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "insert into Sh_PartGroupLinkKala(CodePart,CodePartGroup) select code, @CodePartGroup from kala Where Code not in (select CodePart from Sh_PartGroupLinkKala)" +
                    (codeKala == -1 ? "" : " and Code=@CodePart")
            , new { CodePart = codeKala, CodePartGroup = codeCategory });
            ReloadMenuProductList();
            return Json(true);
        }

        /// <summary>
        /// A codeKala of -1 removes every link of the category. Otherwise only the link to that one
        /// kala is removed.
        /// </summary>
        [HttpPost]
        public JsonNetResult RemoveProductCategory(long codeCategory, long codeKala)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "Delete from Sh_PartGroupLinkKala where CodePartGroup=@CodePartGroup " +
                    (codeKala == -1 ? "" : " and CodePart=@CodePart"),
                new { CodePart = codeKala, CodePartGroup = codeCategory });
            ReloadMenuProductList();
            return Json(true);
        }

        /// <summary>
        /// Throws when any of the three colours is missing. A null or empty logo writes NULL into
        /// WebsiteLogo rather than binding a parameter.
        /// </summary>
        [HttpPost]
        public JsonNetResult SaveSetting(bool active, string color, string forcolor, string pricecolor,
            string logo, string shopType, string name, string tel, string description, string email,
            string address, string telegram, string whatsapp, string instagram, string twitter)
        {
            if (Text.IsEmpty(color))
                throw new Exception("رنگ اصلی سایت را مشخص کنید");
            if (Text.IsEmpty(forcolor))
                throw new Exception("رنگ متن را مشخص کنید");
            if (Text.IsEmpty(pricecolor))
                throw new Exception("رنگ نمایش قیمت‌ها را مشخص کنید");

            // The UPDATE has no WHERE clause, so it applies to every sh_Setting row. The rest of
            // the controller reads only the first row.
            string sql = $@"
                UPDATE sh_Setting 
                   SET IsActiveWebsite = @IsActiveWebsite
                      ,WebsiteColor = @WebsiteColor
                      ,WebsiteForColor = @WebsiteForColor
                      ,WebsitePriceColor = @WebsitePriceColor
                      ,WebsiteLogo = {(Text.IsNotEmpty(logo) ? "@WebsiteLogo" : "NULL")}
                      ,WebsiteShopType = @WebsiteShopType
                      ,WebsiteName = @WebsiteName
                      ,WebsiteTel = @WebsiteTel
                      ,WebsiteDescription = @WebsiteDescription
                      ,WebsiteEmail = @WebsiteEmail
                      ,WebsiteAddress = @WebsiteAddress
                      ,WebsiteTelegram = @WebsiteTelegram
                      ,WebsiteWhatsApp = @WebsiteWhatsApp
                      ,WebsiteInstagram = @WebsiteInstagram
                      ,WebsiteTwitter = @WebsiteTwitter
                ";

            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                sql, new
                {
                    IsActiveWebsite = active,
                    WebsiteColor = color,
                    WebsiteForColor = forcolor,
                    WebsitePriceColor = pricecolor,
                    WebsiteLogo = logo != null ? Text.FromBase64String(logo) : null,
                    WebsiteName = name,
                    WebsiteShopType = shopType,
                    WebsiteTel = tel,
                    WebsiteDescription = description,
                    WebsiteEmail = email,
                    WebsiteAddress = address,
                    WebsiteTelegram = telegram,
                    WebsiteWhatsApp = whatsapp,
                    WebsiteInstagram = instagram,
                    WebsiteTwitter = twitter
                }
            );

            // Pushes the logo and shop type to the remote UpdateEShop API, passing the NickName as
            // secretKey. The boolean it returns is not checked.
            AppTools.ExecuteWebApi<bool>(ApiManager.ValtelixApi.UpdateEShop,
                new
                {
                    secretKey = ConfigManager.NickName,
                    logo = logo != null ? Text.FromBase64String(logo) : null,
                    ShopType = shopType
                });

            // Reloads the saved row into the per-shop settings cache. FirstOrDefault stores null
            // if the table is empty.
            var modelSetting =
                    DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(), "select * from sh_Setting")
                    .FirstOrDefault();
            StaticManager.WebsiteSetting[ConfigManager.NickName] = modelSetting;

            return Json(true);
        }

        [HttpPost]
        public JsonNetResult SaveVitrine(List<BannerModel> slideShow, List<BannerModel> vitrineList)
        {
            string sql = "Delete from Sh_Banner;";
            var pars = new Dictionary<string, object>();
            if (slideShow != null)
            {
                for (int i = 0; i < slideShow.Count; i++)
                {
                    sql += "Insert Into Sh_Banner(BannerImage,Url,Alt,OrderView,IsSlideShow) Values(@SlideImage" + (i + 1) + ",@Url" + (i + 1) + ",@Alt" + (i + 1) + "," + (i + 1) + ",1)";
                    pars.Add("Url" + (i + 1), slideShow[i].Url);
                    pars.Add("Alt" + (i + 1), slideShow[i].Alt);
                    pars.Add("SlideImage" + (i + 1), slideShow[i].BannerImageString.FromBase64String());
                }
            }
            var oldVitrineList = "";
            if (vitrineList != null)
            {
                for (int i = 0; i < vitrineList.Count; i++)
                {
                    // In vitrineList, a numeric BannerImageString is the code of an existing
                    // Sh_Vitrin, which is re-activated and moved to position i+1. Any other value
                    // is a base64 image inserted as a banner with IsSlideShow 0. For example,
                    // ["12", image, "7"] gives vitrine 12 at position 1, a banner at 2 and vitrine
                    // 7 at 3.
                    if (vitrineList[i].BannerImageString.IsNumeric())
                    {
                        oldVitrineList += (oldVitrineList.IsNotEmpty() ? "," : "") + vitrineList[i].BannerImageString;
                        sql += "Update Sh_Vitrin Set IsActive=1,OrderView=" + (i + 1) + " Where Code=" + vitrineList[i].BannerImageString;
                    }
                    else
                    {
                        sql += "Insert Into Sh_Banner(BannerImage,Url,Alt,OrderView,IsSlideShow) Values(@BannerImage" + (i + 1) + ",@BannerUrl" + (i + 1) + ",@BannerAlt" + (i + 1) + "," + (i + 1) + ",0)";
                        pars.Add("BannerUrl" + (i + 1), vitrineList[i].Url);
                        pars.Add("BannerAlt" + (i + 1), vitrineList[i].Alt);
                        pars.Add("BannerImage" + (i + 1), vitrineList[i].BannerImageString.FromBase64String());
                    }
                }
            }
            // Uses -1 when no vitrine was kept, so the IN list is never empty. The final statement
            // then deactivates every vitrine.
            if (oldVitrineList.IsEmpty())
            {
                oldVitrineList = "-1";
            }
            // Deactivates every vitrine left out of the posted list. In the example above, all
            // codes except 12 and 7.
            sql += "Update Sh_Vitrin Set IsActive=0 Where Code not in (" + oldVitrineList + ")";
            DataAccess.ExecuteCommand(DataModule.GetConnection(), sql, pars);

            return Json(true);
        }

        [HttpPost]
        public JsonNetResult LoadGridVitrineList(string filter, string sort, int pageNo)
        {
            filter = GetCriteriaFromGrid(filter);
            var data = DataAccess.GetTempDataSet<AdminVitrinModel>(DataModule.GetConnection(), "select * from Sh_Vitrin", pageNo, sort, filter);
            return Json(data, true);
        }

        /// <summary>
        /// Offers the kala/property pairs that are not yet in this vitrine. Each pair is compared
        /// as one text key made of the code followed by the property code, with a null property
        /// adding nothing. For example, code 15 with no property gives "15". Prices are adjusted as
        /// in the category grids.
        /// </summary>
        [HttpPost]
        public JsonNetResult LoadGridUnSelectedKalaVitrine(long code, string filter, string sort, int pageNo)
        {
            var currentYear = HomeController.GetCurrentYear();

            filter = GetCriteriaFromGrid(filter);
            var data = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(),
                "select kp.KalaNewPrice,kp.KalaPrice,kp.Code, Name = kp.NameKala, kp.CodePartProperty,kp.ShenasehKala,kp.Mojodi from Fn_Sh_KalaPart(" + currentYear + ") kp " +
                " where cast(kp.Code as varchar)+cast(isnull(kp.CodePartProperty,'') as varchar) "
               + " not in (select cast(vd.CodeKala as varchar)+cast(isnull(vd.CodePartProperty,'') as varchar) from Sh_VitrinDetails as vd "
               + " where CodeVitrin=@CodeVitrin and CodeKala is not null)", pageNo, sort, filter, null, new { CodeVitrin = code });
            var tax = HomeController.GetTax(currentYear);
            foreach (var item in data)
            {
                item.KalaPrice = item.DisplayKalaPrice(tax.Item1, tax.Item2);
                item.KalaNewPrice = item.DisplayKalaNewPrice(tax.Item1, tax.Item2);
                item.Price = item.KalaNewPrice > 0 ? item.KalaNewPrice : item.KalaPrice;
            }
            return Json(data, true);
        }

        /// <summary>
        /// Joins the vitrine details back to Fn_Sh_KalaPart. A kala row with no property matches
        /// any detail of that kala, and a row with a property matches only the detail carrying the
        /// same property.
        /// </summary>
        [HttpPost]
        public JsonNetResult LoadGridSelectedKalaVitrine(long code, string filter, string sort, int pageNo)
        {
            var currentYear = HomeController.GetCurrentYear();
            filter = GetCriteriaFromGrid(filter);
            var data = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(),
                "select kp.KalaNewPrice,kp.KalaPrice,kp.Code,Name=kp.NameKala,kp.CodePartProperty,kp.ShenasehKala,kp.Mojodi from Fn_Sh_KalaPart(" + currentYear + ") as kp join Sh_VitrinDetails as vd "
               + "on kp.Code=vd.CodeKala and (kp.CodePartProperty is null or kp.CodePartProperty=vd.CodePartProperty) where CodeVitrin=@CodeVitrin", pageNo, sort, filter, null, new { CodeVitrin = code });
            var tax = HomeController.GetTax(currentYear);
            foreach (var item in data)
            {
                item.KalaPrice = item.DisplayKalaPrice(tax.Item1, tax.Item2);
                item.KalaNewPrice = item.DisplayKalaNewPrice(tax.Item1, tax.Item2);
                item.Price = item.KalaNewPrice > 0 ? item.KalaNewPrice : item.KalaPrice;
            }
            return Json(data, true);
        }

        /// <summary>
        /// Returns the vitrine header with all its detail rows. First() throws when the code
        /// doesn't exist.
        /// </summary>
        [HttpPost]
        public JsonNetResult SetDataVitrineList(long code)
        {
            var modelVitrine =
                DataAccess.GetTempDataSet<AdminVitrinModel>(DataModule.GetConnection(), "select * from Sh_Vitrin where code=@Code", new { Code = code })
                .First();
            var modelVitrineDetails =
                DataAccess.GetTempDataSet<AdminVitrinDetailsModel>(DataModule.GetConnection(), "select * from Sh_VitrinDetails where CodeVitrin=@CodeVitrin", new { CodeVitrin = code });

            var model = new AdminViewVitrinModel();
            model.AdminVitrin = modelVitrine;
            model.AdminVitrinDetailsList = modelVitrineDetails;
            return Json(model);
        }

        /// <summary>
        /// Inserts a vitrine with ShowCount fixed at 6 and returns its new identity from
        /// SCOPE_IDENTITY(). If no value comes back, ToLong(-1) makes the result -1.
        /// </summary>
        [HttpPost]
        public JsonNetResult AddVitrineList(string name, string template, long orderView, string url, bool isActive)
        {
            var code = DataAccess.GetSqlResult(DataModule.GetConnection(),
                "insert into Sh_Vitrin(Name,ShowCount,OrderView,Url,Template,IsActive) VALUES(@Name,@ShowCount,@OrderView,@Url,@Template,@IsActive) SELECT Code = SCOPE_IDENTITY()",
                new { Name = name, ShowCount = 6, OrderView = orderView, Url = url, Template = template, IsActive = isActive })
                .ToLong(-1);
            return Json(code);
        }

        [HttpPost]
        public JsonNetResult EditVitrineList(long code, string name, string template, long orderView, string url, bool isActive)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "update Sh_Vitrin set Name=@Name,Template=@Template,OrderView=@OrderView,Url=@Url,IsActive=@IsActive where Code=@Code",
                new { Name = name, Template = template, OrderView = orderView, Url = url, IsActive = isActive, Code = code });
            return Json(true);
        }

        /// <summary>
        /// Deletes the detail rows before the vitrine row in the same batch, so no detail is left
        /// pointing at a removed code.
        /// </summary>
        [HttpPost]
        public JsonNetResult DeleteVitrineList(long code)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
               "Delete from Sh_VitrinDetails where CodeVitrin=@CodeVitrin; Delete from Sh_Vitrin where Code=@CodeVitrin", new { CodeVitrin = code });
            return Json(true);
        }

        /// <summary>
        /// A property code of 0 means no property. A codeKala of -1 copies every kala/property pair
        /// not yet in the vitrine, using the same text-key test as the unselected grid. Each new
        /// detail gets ShowPrice true and the kala's PicThumb as cover.
        /// </summary>
        [HttpPost]
        public JsonNetResult AddVitrineDetails(long codeVitrine, long codeKala, long? codePartProperty)
        {
            if (codePartProperty == 0)
                codePartProperty = null;
            var currentYear = HomeController.GetCurrentYear();

            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "insert into Sh_VitrinDetails(CodeVitrin,ShowPrice,CodeKala,CodePartProperty,CoverImage) "
               + "select @CodeVitrin,@ShowPrice, kp.Code,kp.CodePartProperty,PicThumb from Fn_Sh_KalaPart(" + currentYear + ") kp "
               + " where cast(kp.Code as varchar)+cast(isnull(kp.CodePartProperty,'') as varchar) "
               + " not in (select cast(vd.CodeKala as varchar)+cast(isnull(vd.CodePartProperty,'') as varchar) from Sh_VitrinDetails as vd "
               + " where CodeVitrin=@CodeVitrin and CodeKala is not null)"
               + (codeKala == -1 ? "" : (" and kp.Code=@CodeKala") + (codePartProperty.HasValue ? " and codePartProperty=@CodePartProperty" : " and codePartProperty is null")),
               new { CodeVitrin = codeVitrine, ShowPrice = true, CodeKala = codeKala, CodePartProperty = codePartProperty });
            return Json(true);
        }

        /// <summary>
        /// Mirrors AddVitrineDetails. A codeKala of -1 clears the whole vitrine, and otherwise only
        /// the row with the given kala and property, or with no property, is deleted.
        /// </summary>
        [HttpPost]
        public JsonNetResult RemoveVitrineDetails(long codeVitrine, long codeKala, long? codePartProperty)
        {
            if (codePartProperty == 0)
                codePartProperty = null;
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
               "Delete from Sh_VitrinDetails where CodeVitrin=@CodeVitrin" + (codeKala == -1 ? ""
               : " and CodeKala=@CodeKala" + (codePartProperty.HasValue ? " and codePartProperty = @CodePartProperty" : " and codePartProperty is null")),
                 new { CodeVitrin = codeVitrine, CodeKala = codeKala, CodePartProperty = codePartProperty });
            return Json(true);
        }

        /// <summary>
        /// Has no HttpPost attribute, so it isn't limited to POST. Each row's RegDate is turned
        /// into display text with GetSystemDate.
        /// </summary>
        public JsonNetResult LoadGridListContactUs(string filter, string sort, int pageNo)
        {
            filter = GetCriteriaFromGrid(filter);

            var data =
                DataAccess.GetTempDataSet<ContactUsModel>(DataModule.GetConnection(), "select * from Sh_ContactUs", pageNo, sort, filter);
            foreach (var item in data)
            {
                item.RegDatePersian = item.RegDate.GetSystemDate();
            }

            return Json(data, true);
        }

        /// <summary>
        /// FirstOrDefault makes a missing code return a null JSON body instead of throwing.
        /// </summary>
        [HttpPost]
        public JsonNetResult SetDataShowContactUs(long code)
        {
            var modelContactUs =
                DataAccess.GetTempDataSet<ContactUsModel>(DataModule.GetConnection(), "select * from Sh_ContactUs where Code=@Code", new { Code = code }).FirstOrDefault();

            return Json(modelContactUs);
        }

        public JsonNetResult LoadGridFaqList(string filter, string sort, int pageNo)
        {
            filter = GetCriteriaFromGrid(filter);
            var data =
                DataAccess.GetTempDataSet<FaqModel>(DataModule.GetConnection(), "select * from Sh_Faq", pageNo, sort, filter);
            return Json(data, true);
        }

        /// <summary>
        /// Unlike SetDataShowContactUs, First() throws when no FAQ has this code.
        /// </summary>
        [HttpPost]
        public JsonNetResult SetDataFaqDefine(long code)
        {
            var modelFaq = DataAccess.GetTempDataSet<FaqModel>(DataModule.GetConnection(),
                "select * from Sh_Faq where Code=@Code", new { Code = code }).First();

            return Json(modelFaq);
        }

        [HttpPost]
        public JsonNetResult SaveFaqDefine(string question, string answer)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "insert into Sh_Faq(Question,Answer) VALUES(@Question,@Answer)"
                , new { Question = question, Answer = answer });

            return Json(true);
        }

        [HttpPost]
        public JsonNetResult EditFaqDefine(long code, string question, string answer)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "update Sh_Faq set Question=@Question,Answer=@Answer where Code=@Code"
                , new { Code = code, Question = question, Answer = answer });

            return Json(true);
        }

        [HttpPost]
        public JsonNetResult DeleteFaqList(long code)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
               "Delete from Sh_Faq where Code=@Code", new { Code = code });

            return Json(true);
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so every sh_Setting row gets the same privacy text.
        /// </summary>
        [HttpPost]
        public JsonNetResult SavePrivacyContext(string privacyContext)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "update sh_Setting set WebsitePrivacyContext=@WebsitePrivacyContext",
                new { WebsitePrivacyContext = privacyContext });
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult SaveAboutUsContext(string aboutUsTopContext, string aboutUsBottomContext)
        {
            DataAccess.ExecuteCommand(DataModule.GetConnection(),
                "update sh_Setting set WebsiteAboutUsTopContext=@WebsiteAboutUsTopContext,WebsiteAboutUsBottomContext=@WebsiteAboutUsBottomContext",
                new { WebsiteAboutUsTopContext = aboutUsTopContext, WebsiteAboutUsBottomContext = aboutUsBottomContext });
            return Json(true);
        }

        /// <summary>
        /// Loads every category with a ParentName column and converts the rows into a nested tree
        /// under one named root node.
        /// </summary>
        [HttpPost]
        public JsonNetResult GetTreeProduct()
        {
            var tree = DataAccess.GetTempDataSet(DataModule.GetConnection(),
                $"select ParentName=pg.Name,Sh_PartGroup.* from Sh_PartGroup left join Sh_PartGroup as pg " +
                $"on Sh_PartGroup.ParentCode=Sh_PartGroup.code");
            return Json(GetTreeNodes(tree, "گروه‌بندی محصولات", 0));
        }


        /// <summary>
        /// Decodes the base64 payload and writes it under ~/App_Attachments with a new lower-case
        /// GUID name. The name always ends in .jpg, whatever the bytes are. The caller gets back
        /// the file name, not a path.
        /// </summary>
        [HttpPost]
        public JsonNetResult SavePicture(string base64)
        {
            var pictureData = Text.FromBase64String(base64);
            var pictureName = Guid.NewGuid().ToString().ToLower() + ".jpg";
            System.IO.File.WriteAllBytes(Server.MapPath("~/App_Attachments/" + pictureName), pictureData);

            return Json(pictureName);
        }

        /// <summary>
        /// Flattens the rows into nodes and adds a root node with id -1 whose parentId is -2. A
        /// category whose ParentCode is null becomes parentId "-1" through ToLong(-1), so it hangs
        /// under the root. Nesting is then rebuilt from "-2", making the root the single top node.
        /// </summary>
        private static List<JsTreeNodeNoLazy> GetTreeNodes(List<object> dataSet, string rootName, int depth)
        {
            var treeNodesInfoArray = new List<JsTreeNodeNoLazy>
                    {
                        new JsTreeNodeNoLazy { id = "-1", text = rootName, parentId = "-2", depth = depth }
                    };
            for (int i = 0; i < dataSet.Count; i++)
            {
                var jsNode = new JsTreeNodeNoLazy();
                jsNode.id = dataSet.GetFieldValue("Code", i).ToStringEmpty();
                jsNode.text = dataSet.GetFieldValue("Name", i).ToStringEmpty().ConvertArabicToPersian();
                jsNode.parentId = dataSet.GetFieldValue("ParentCode", i).ToLong(-1).ToString();
                jsNode.parentName = dataSet.GetFieldValue("ParentName", i).ToLong(-1).ToString();
                treeNodesInfoArray.Add(jsNode);
            }

            return GetTreeChildrenData("-2", treeNodesInfoArray, 1);
        }

        /// <summary>
        /// Recursively collects the nodes whose parentId equals id and fills each one's children
        /// the same way. Depth counts from 1 at the root and grows by one per level. A parent cycle
        /// among the rows would recurse without end.
        /// </summary>
        private static List<JsTreeNodeNoLazy> GetTreeChildrenData(string id, List<JsTreeNodeNoLazy> treeNodesInfoArray, int depth)
        {
            var itemList = new List<JsTreeNodeNoLazy>();
            var innerArray = treeNodesInfoArray.Where(x => x.parentId == id).ToList();
            foreach (var item in innerArray)
            {
                itemList.Add(new JsTreeNodeNoLazy
                {
                    id = item.id,
                    text = item.text,
                    parentId = item.parentId,
                    children = GetTreeChildrenData(item.id, treeNodesInfoArray, depth + 1),
                    state = item.state,
                    depth = depth
                });
            }
            return itemList;
        }

        /// <summary>
        /// Replaces this shop's cached category list with all current Sh_PartGroup rows. The cache
        /// is static, so the new list is seen by later requests, not only this one.
        /// </summary>
        public static void ReloadMenuProductList()
        {
            var dataSetTreeMenu = DataAccess.GetTempDataSet<PartGroupModel>(DataModule.GetConnection(),
            "select * from Sh_PartGroup");

            StaticManager.MenuGroupList[ConfigManager.NickName] = dataSetTreeMenu;
        }

        /// <summary>
        /// Turns the grid filter into a WHERE clause. Conditions are separated by '~', and each one
        /// is a field^values^operation triple handled by GetFilterType and joined with AND. An
        /// empty filter gives "where 1=1", so callers can always append to it. When
        /// selectionCriteria is given, keyField IN (selectionCriteria) is added.
        /// </summary>
        private static string GetCriteriaFromGrid(string gridFilter, string keyField = null, string selectionCriteria = null)
        {
            string criteria;
            if (!Text.IsEmpty(gridFilter))
                criteria = "where " + gridFilter.Split('~').Aggregate("", (current, parameter) =>
                    current + (Text.IsEmpty(current) ? "" : " AND ") + GetFilterType(parameter));
            else
                criteria = "where 1=1";
            criteria += Text.IsNotEmpty(selectionCriteria) ? " And (" + keyField + " in (" + selectionCriteria + "))" : "";
            return criteria;
        }

        /// <summary>
        /// Example: "Name^ab cd|ef^contains" gives ((cast(Name as nvarchar(max)) like N'%ab%' AND
        /// cast(Name as nvarchar(max)) like N'%cd%') OR (cast(Name as nvarchar(max)) like
        /// N'%ef%')). Values are split on '|' and joined with OR, and the words of each value are
        /// split on spaces and joined with AND.
        /// </summary>
        private static string GetFilterType(string search)
        {
            var result = "";
            var parts = search.Split('^');
            // The field name keeps only word characters, dots and square brackets. It is cast to
            // nvarchar(max) so every operation compares text.
            var field = "cast(" + Regex.Replace(parts[0], @"[^\w\.\[\]]", "") + " as nvarchar(max))";
            // Single quotes are removed from the values before they are placed inside N'...'
            // literals.
            var values = parts[1].Replace("'", "").Split('|').ToList();
            var operation = parts[2];
            foreach (var value in values)
            {
                result += result.Length > 0 ? " OR " : "";
                var words = value.Split(' ').Where(x => x != "");
                var condition = "";
                foreach (var word in words)
                {
                    decimal number;
                    // A word that parses as an invariant-culture number is used as a bare numeric
                    // operand in the range comparisons. Any other word becomes an N'...' text
                    // literal.
                    var operand = decimal.TryParse(word, NumberStyles.Number, CultureInfo.InvariantCulture, out number)
                        ? number.ToString(CultureInfo.InvariantCulture)
                        : "N'" + word + "'";
                    var separator = condition.Length > 0 ? " AND " : "";
                    switch (operation)
                    {
                        case "equals":
                            condition += separator + field + " = N'" + word + "'";
                            break;
                        case "not-equal":
                            condition += separator + field + " <> N'" + word + "'";
                            break;
                        case "contains":
                            condition += separator + field + " like N'%" + word + "%'";
                            break;
                        case "not-contains":
                            condition += separator + field + " not like N'%" + word + "%'";
                            break;
                        case "starts-with":
                            condition += separator + field + " like N'" + word + "%'";
                            break;
                        case "ends-with":
                            condition += separator + field + " like N'%" + word + "'";
                            break;
                        case "less":
                            // The length test makes a shorter text count as smaller before the
                            // direct comparison. For example, a field value "9" is less than "10"
                            // because len 1 < 2, even though "9" sorts after "10" as text.
                            condition += separator + "(len(" + field + ") < len('" + word + "') OR " + field + " < " + operand + ")";
                            break;
                        case "less-equal":
                            condition += separator + "(len(" + field + ") < len('" + word + "') OR " + field + " <= " + operand + ")";
                            break;
                        case "greater":
                            condition += separator + "(len(" + field + ") > len('" + word + "') OR " + field + " > " + operand + ")";
                            break;
                        case "greater-equal":
                            condition += separator + "(len(" + field + ") > len('" + word + "') OR " + field + " >= " + operand + ")";
                            break;
                    }
                }
                result += "(" + condition + ")";
            }
            result = result.Length > 0 ? "(" + result + ")" : "";
            return result;
        }

        /// <summary>
        /// The model passed to the Layouting view: the merged, ordered banner and vitrine list,
        /// plus the slideshow banners kept apart.
        /// </summary>
        public class IndexViewModel
        {
            public List<VitrinModel> Vitrine { get; set; }

            public List<BannerModel> SlideShow { get; set; }
        }
    }
}
