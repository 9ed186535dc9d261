/*
 * Serves an online shop's storefront: the home page, catalog browsing and filtering, product
 * details, favorites, the customer profile, SMS-verified sign-up and password reset, an in-memory
 * shopping cart, and turning that cart into a sale document. Page actions read from SQL through
 * DataAccess and from remote services through AppTools.ExecuteWebApi. The POST actions return JSON
 * and report failures by throwing exceptions whose message is the user-facing text. Login state
 * lives in SessionManager.LoginInfo, with an optional remember-me token kept in Sh_LoginToken and
 * the cookies, which Index uses to restore a login. Sign-up runs CreateUser then ValidSms, and
 * reset runs ForgetPass, ValidSmsPassword, then ChangePassword; the code, mobile and password pass
 * between these steps through session entries. Cart rows sit in StaticManager.ShoppingCartList per
 * site, owned by a session id before login and by the mobile number after it, and SaveFactor
 * consumes the logged-in user's rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Mvc;
using IxteLin.Dal;
using IxteLin.Models;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;
using IxteLin.Utils;
using IxteLin.Utils.ApiManager;
using Utils;

namespace IxteLin.Controllers
{
    /// <summary>
    /// Every action passes through the OnActionExecuting override below first. Most actions read
    /// the fiscal year via GetCurrentYear and the rates via GetTax before querying Fn_Sh_KalaPart
    /// for that year.
    /// </summary>
    public class HomeController : BaseController
    {
        /// <summary>
        /// Page size for PagingProductList. GetSqlCommandProductList also emits it as the
        /// PageRecordCount column, so every product row carries it.
        /// </summary>
        private static readonly int pageRecordCount = 20;
        /// <summary>
        /// Both ValidSms and ValidSmsPassword count against this limit through
        /// SessionManager.TempAuthTries, which CreateUser and ForgetPass reset to zero.
        /// </summary>
        private static readonly int maxSmsTries = 5; // wrong SMS codes before the code is dropped

        // While the admin has switched the site off, every storefront request shows the updating page.
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The setting lookup is null-conditional, so a site with no WebsiteSetting entry
            // yields null, and null == false is false: only an explicit false redirects.
            // PageUpdating itself is exempt, otherwise the redirect would target itself on every
            // request.
            if (StaticManager.WebsiteSetting[ConfigManager.NickName]?.IsActiveWebsite == false && filterContext.ActionDescriptor.ActionName != "PageUpdating")
                filterContext.Result = RedirectToAction("PageUpdating");
            base.OnActionExecuting(filterContext);
        }

        public ActionResult EShop()
        {
            // Keeps shops whose FinishDate is no more than two months before now, then puts those
            // with a nickname first. The ?. after the API call short-circuits the whole chain, so
            // a null response reaches the view as a null model.
            var list = AppTools.ExecuteWebApi<List<EShopModel>>(ValtelixApi.GetEShopList) ?.Where(x => x.FinishDate.GetSystemDate(true) >= DateTime.Now.AddMonths(-2)).OrderByDescending(x => x.NickName.IsNotEmpty()).ToList();
            return View(list);
        }

        public ActionResult Index()
        {
            var currentYear = GetCurrentYear();
            var bannerList = DataAccess.GetTempDataSet<BannerModel>(DataModule.GetConnection(), "select * from Sh_Banner");
            // Only active vitrin details are read, already ordered by vitrin order and then by
            // detail order, so each group built below keeps its items in display order.
            var vitrinDetailList = DataAccess.GetTempDataSet<VitrinDetailModel>(DataModule.GetConnection(),
                    "select * from Fn_Sh_VitrinDetails(" + GetCurrentYear() + ") " +
                    "Where IsActive=1 " +
                    "Order by OrderVitrin,OrderVitrinDetails");
            var vitrinList = new List<VitrinModel>();
            // Banners that are not slide-show items become one-slot vitrins. VitrinCode -1 sets
            // them apart from vitrins built from the detail rows, while OrderView lets them sort
            // among those vitrins.
            bannerList.Where(x => x.IsSlideShow.Not())
                      .ToList()
                      .ForEach(x => vitrinList.Add(new VitrinModel
                      {
                          ShowCount = 1,
                          VitrinOrder = x.OrderView,
                          VitrinCode = -1,
                          BannerCode = x.Code,
                          BannerImage = x.BannerImage,
                          VitrinUrl = x.Url,
                          VitrinName = x.Alt
                      }));
            // Each distinct combination of the vitrin header fields becomes one VitrinModel, and
            // the detail rows travel separately in VitrinDetailList. Example: six detail rows
            // belonging to two vitrins give two entries.
            vitrinList.AddRange(vitrinDetailList.GroupBy(x => new { x.VitrinName, x.VitrinUrl, x.CodeVitrin, x.OrderVitrin, x.ShowCount, x.Template }).Select(x => new VitrinModel()
            {
                ShowCount = x.Key.ShowCount,
                VitrinOrder = x.Key.OrderVitrin,
                VitrinCode = x.Key.CodeVitrin,
                VitrinUrl = x.Key.VitrinUrl,
                VitrinName = x.Key.VitrinName,
                Template = x.Key.Template
            }).ToList());
            // Sorting the merged list by VitrinOrder interleaves banners and vitrins. OrderBy is
            // stable, so when orders are equal, banners stay ahead of vitrins because they were
            // added first.
            vitrinList = vitrinList.OrderBy(x => x.VitrinOrder).ToList();

            // مالیات و عوارض
            var taxTuple = GetTax(currentYear);
            // Item1 of GetTax is Avarez and Item2 is Maliyat, matching the order in which the
            // tuple is built.
            var avarez = taxTuple.Item1;
            var maliyat = taxTuple.Item2;
            // Slide-show banners get their own list; the other banners are already folded into
            // VitrinList above.
            var model = new HomeViewModel
            {
                Avarez = avarez,
                Maliyat = maliyat,
                SlideShowList = bannerList.Where(x => x.IsSlideShow).ToList(),
                VitrinList = vitrinList,
                VitrinDetailList = vitrinDetailList
            };

            // Set Login Mode

            if (CookieManager.User.IsNotEmpty() && CookieManager.Pass.IsNotEmpty() && DataAccess.GetSqlResult(DataModule.GetConnection(), "select MobileNo from Sh_LoginToken where Token=@Token", new { Token = CookieManager.Pass.CodeStringDotNet() }).ToStringEmpty() == CookieManager.User)
            {
                // Remember-me restore: the cookie token, in the form CodeStringDotNet produces,
                // must map in Sh_LoginToken to the same mobile held in the User cookie, which is
                // the pair LoginUser inserts. Only then is the user fetched by mobile alone,
                // without a password.
                var info = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = CookieManager.User, LockSerial = ConfigManager.LockSerial });
                // A UserCode of zero or less means the service found no user, so the session stays
                // logged out.
                if (info.UserCode > 0)
                    SessionManager.LoginInfo = info;
            }

            // Set Login Mode

            return View(model);
        }

        public ActionResult PersonalProfile()
        {
            var currentYear = GetCurrentYear();
            // ProvinceCode is not part of the fetched user; it is derived from
            // StaticManager.Cities, whose keys are a province code and a city code joined by an
            // underscore. Example: CodeShahr 12 matches a key like 3_12 and gives province 3. When
            // no key matches, ProvinceCode keeps its old value.
            if (SessionManager.LoginInfo.CodeShahr.IsNotEmpty() && SessionManager.LoginInfo.CodeShahr.ToLong() > 0)
            {
                if (StaticManager.Cities.Any(x => x.Key.EndsWith("_" + SessionManager.LoginInfo.CodeShahr)))
                    SessionManager.LoginInfo.ProvinceCode = StaticManager.Cities.FirstOrDefault(x => x.Key.EndsWith("_" + SessionManager.LoginInfo.CodeShahr)).Key.Split('_')[0];
            }

            // Invoices of this web user, with the columns renamed to FactorModel's property names.
            var factorList = DataAccess.GetTempDataSet<FactorModel>(DataModule.GetConnection(), $"select FactorCode=FC_Code,FactorDate=FC_DateF,FactorMablagh=KhalesSanad from Full_Factor_RizFactor where WebUserCode={SessionManager.LoginInfo.UserCode}");
            // Favorites are joined to products on both code and part. isnull(...,-1) on each side
            // lets a favorite with no part match the product row that has no part property.
            var kalaPart = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), $"select fn.* from Fn_Sh_KalaPart({currentYear}) fn inner join Sh_FavoriteList f on fn.code = f.CodeKala and isnull(fn.CodePartProperty,-1)=isnull(f.CodePart,-1) where f.WebUserCode = {SessionManager.LoginInfo.UserCode}");
            var taxTuple = GetTax(currentYear);
            var viewModel = new ViewProfileModel
            {
                WebUser = SessionManager.LoginInfo,
                Factor = factorList,
                KalaPart = kalaPart,
                Avarez = taxTuple.Item1,
                Maliyat = taxTuple.Item2
            };
            // Returned as a partial view, so it is inserted into an existing page rather than
            // rendered as a full page.
            return PartialView("_PersonalProfile", viewModel);
        }

        public ActionResult GetFavorites()
        {
            // The same favorites query as PersonalProfile, rendered on its own.
            var kalaPart = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), $"select fn.* from Fn_Sh_KalaPart({GetCurrentYear()}) fn inner join Sh_FavoriteList f on fn.code = f.CodeKala and isnull(fn.CodePartProperty,-1)=isnull(f.CodePart,-1) where f.WebUserCode = {SessionManager.LoginInfo.UserCode}");
            return View(kalaPart);
        }

        public ActionResult Order()
        {
            // Reuses the GetShoppingCart action and unwraps its JsonNetResult data, so the cart
            // ownership rule there applies here too.
            var myShoppingCartList = (List<ShoppingCartModel>)GetShoppingCart().Data;
            // An empty cart has nothing to order, so the user is sent back to the home page.
            if (myShoppingCartList.Count == 0)
                return RedirectToAction("Index");
            var viewData = new ViewOrderModel
            {
                AddShopingCart = myShoppingCartList,
                WebUser = SessionManager.LoginInfo
            };
            return View(viewData);
        }

        public ActionResult PersonalInfo()
        {
            // The same city-to-province derivation as PersonalProfile, done before the user model
            // is handed to the view.
            if (SessionManager.LoginInfo.CodeShahr.IsNotEmpty() && SessionManager.LoginInfo.CodeShahr != "0")
                SessionManager.LoginInfo.ProvinceCode = StaticManager.Cities.FirstOrDefault(x => x.Key.EndsWith("_" + SessionManager.LoginInfo.CodeShahr)).Key.Split('_')[0];
            return View(SessionManager.LoginInfo);
        }

        public ActionResult ShowShoppingCart()
        {
            // The view receives the same owner-filtered list that GetShoppingCart returns.
            var myShoppingCartList = (List<ShoppingCartModel>)GetShoppingCart().Data;
            return View(myShoppingCartList);
        }

        public ActionResult ContactUs()
        {
            return View();
        }

        public ActionResult AboutUs()
        {
            // Reads only the two about-us text columns. First means sh_Setting must hold at least
            // one row.
            var model = DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(), "select WebsiteAboutUsTopContext,WebsiteAboutUsBottomContext from sh_Setting").First();
            return View(model);
        }

        public ActionResult Faq()
        {
            // Every FAQ row is shown, in whatever order the table returns them.
            var model = DataAccess.GetTempDataSet<FaqModel>(DataModule.GetConnection(), "select * from sh_Faq");
            return View(model);
        }

        public ActionResult Terms()
        {
            return View();
        }

        public ActionResult PageNotFound()
        {
            return View();
        }

        public ActionResult PageExpireDate()
        {
            return View();
        }

        public ActionResult PageUpdating()
        {
            return View();
        }

        public ActionResult Privacy()
        {
            // Only the privacy text column is filled in the SettingModel. First again needs a row
            // in sh_Setting.
            var model = DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(), "select WebsitePrivacyContext from sh_Setting").First();
            return View(model);
        }

        public ActionResult Login()
        {
            return View();
        }

        public ActionResult ProductList()
        {
            var currentYear = GetCurrentYear();
            // The id query value is a product group code, passed as @CodeGroup to both queries
            // below.
            var codeGroup = GetQuery("id");
            // Recursive CTE: the anchor is the requested group, and each recursion adds the parent
            // of the last row, so the result walks up to the root. Example: group 40 under 12
            // under 3 gives rows 40, 12 and 3 for the breadcrumb.
            var tbInfo = DataAccess.GetTempDataSet<BreadCrumbModel>(DataModule.GetConnection(),
                 " WITH CTE (Code,ParentCode,[Name]) AS (" +
                 "  select Sh_PartGroup.Code, Sh_PartGroup.ParentCode, Sh_PartGroup.Name from Sh_PartGroup where Code = @CodeGroup" +
                 " union all select Sh_PartGroup.Code, Sh_PartGroup.ParentCode, Sh_PartGroup.Name from Sh_PartGroup inner join CTE on Sh_PartGroup.Code = CTE.ParentCode)" +
                 " SELECT *" +
                 " FROM CTE ", new { CodeGroup = codeGroup });
            // Selects products of the group at any of the three levels joined in
            // GetSqlCommandProductList. These rows feed only the property filters below; the view
            // model carries no product list.
            var flatModel = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(),
                GetSqlCommandProductList(currentYear) +
                " where g3.Code = @CodeGroup or g2.Code = @CodeGroup or g1.Code = @CodeGroup", new { CodeGroup = codeGroup });
            var propertyTypeList = new List<PropertyTypeModel>();
            // With no products there are no filter options, and flatModel[0] would not exist.
            if (flatModel.Count > 0)
            {
                // Property names are read from the first row alone, so each slot is taken to mean
                // the same property for every product of the group. Each slot lists its distinct
                // value and colour pairs, tagged 01 to 05, which are the same digits
                // PagingProductList turns into NameProperty and Property column suffixes.
                if (flatModel[0].NameProperty01.IsNotEmpty())
                {
                    var propertyType = new PropertyTypeModel
                    {
                        PropertyName = flatModel[0].NameProperty01,
                        PropertyValues = flatModel.GroupBy(x => new { x.Property01, x.Color01 }).Select(x => new PropertyModel
                        {
                            PropertyNumber = "01",
                            PropertyValue = x.Key.Property01,
                            PropertyColor = x.Key.Color01
                        }).ToList()
                    };
                    propertyTypeList.Add(propertyType);
                }
                // Slots 02 to 05 repeat the slot 01 pattern with their own columns.
                if (flatModel[0].NameProperty02.IsNotEmpty())
                {
                    var propertyType = new PropertyTypeModel
                    {
                        PropertyName = flatModel[0].NameProperty02,
                        PropertyValues = flatModel.GroupBy(x => new { x.Property02, x.Color02 }).Select(x => new PropertyModel
                        {
                            PropertyNumber = "02",
                            PropertyValue = x.Key.Property02,
                            PropertyColor = x.Key.Color02
                        }).ToList()
                    };
                    propertyTypeList.Add(propertyType);
                }
                if (flatModel[0].NameProperty03.IsNotEmpty())
                {
                    var propertyType = new PropertyTypeModel
                    {
                        PropertyName = flatModel[0].NameProperty03,
                        PropertyValues = flatModel.GroupBy(x => new { x.Property03, x.Color03 }).Select(x => new PropertyModel
                        {
                            PropertyNumber = "03",
                            PropertyValue = x.Key.Property03,
                            PropertyColor = x.Key.Color03
                        }).ToList()
                    };
                    propertyTypeList.Add(propertyType);
                }
                if (flatModel[0].NameProperty04.IsNotEmpty())
                {
                    var propertyType = new PropertyTypeModel
                    {
                        PropertyName = flatModel[0].NameProperty04,
                        PropertyValues = flatModel.GroupBy(x => new { x.Property04, x.Color04 }).Select(x => new PropertyModel
                        {
                            PropertyNumber = "04",
                            PropertyValue = x.Key.Property04,
                            PropertyColor = x.Key.Color04
                        }).ToList()
                    };
                    propertyTypeList.Add(propertyType);
                }
                if (flatModel[0].NameProperty05.IsNotEmpty())
                {
                    var propertyType = new PropertyTypeModel
                    {
                        PropertyName = flatModel[0].NameProperty05,
                        PropertyValues = flatModel.GroupBy(x => new { x.Property05, x.Color05 }).Select(x => new PropertyModel
                        {
                            PropertyNumber = "05",
                            PropertyValue = x.Key.Property05,
                            PropertyColor = x.Key.Color05
                        }).ToList()
                    };
                    propertyTypeList.Add(propertyType);
                }
            }

            // Only the breadcrumb and the filter options go to the view.
            var viewModel = new ViewKalaListModel
            {
                BreadCrumb = tbInfo,
                PropertyType = propertyTypeList
            };
            return View(viewModel);
        }

        public ActionResult QuickReview()
        {
            var productId = GetQuery("id");
            var productPart = GetQuery("part");
            // Without an id there is nothing to load, so an empty response is returned instead of
            // a view.
            if (productId.IsEmpty())
                return new EmptyResult();
            var model = GetViewKala(productId, productPart);
            return View(model);
        }

        public ActionResult ShowDetails()
        {
            var productId = GetQuery("id");
            var productPart = GetQuery("part");
            // The optional part code chooses which part row GetViewKala shows.
            var model = GetViewKala(productId, productPart);
            return View(model);
        }

        public ActionResult ShowAllPicture()
        {
            var productId = GetQuery("id");
            // Loads all pictures of the product, matched on codeKala.
            var picList = DataAccess.GetTempDataSet<KalaPictureModel>(DataModule.GetConnection(), "select * from An_partPicture where codeKala=@CodeKala", new { CodeKala = productId });
            return View(picList);
        }

        public ActionResult Error404()
        {
            return View();
        }

        [HttpPost]
        public JsonNetResult GetCity(string provinceCode)
        {
            // The list starts with a blank, preselected entry, so no city is chosen until the user
            // picks one.
            var result = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Text = "",
                    Value = "",
                    Selected = true
                }
            };
            // The province half of each Cities key filters the list, and the city half becomes the
            // value. Example: key 3_12 under province 3 gives value 12, with the city name as the
            // text.
            StaticManager.Cities.Where(x => x.Key.Split('_')[0] == provinceCode).ToList().ForEach(x => result.Add(new SelectListItem
            {
                Text = x.Value,
                Value = x.Key.Split('_')[1]
            }));
            return Json(result);
        }

        [HttpPost]
        public JsonNetResult CreateUser(string mobile, string password)
        {
            // Validation errors are thrown as exceptions whose messages are the text shown to the
            // user.
            if (mobile.IsEmpty() || password.IsEmpty())
                throw new Exception("شماره تلفن همراه یا کلمه عبور وارد نشده است");
            if (Text.Not(mobile.IsValidMobile()))
                throw new Exception("شماره تلفن همراه صحیح وارد نشده است");
            // Registration is refused when the service already knows this mobile, which it signals
            // with a positive UserCode.
            var checkUser = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = mobile, LockSerial = ConfigManager.LockSerial });
            if (checkUser.UserCode > 0)
                throw new Exception("این شماره تلفن همراه، قبلا در سایت ثبت نام کرده است. لطفا از طریق فراموشی رمز، ایجاد رمز نموده و سپس وارد سیستم شوید.");
            int minSmsCode = 10000;
            int maxSmsCode = 99999;
            // Produces a five-digit verification code through NextSecureCode.
            var code = NextSecureCode(minSmsCode, maxSmsCode);
            // The code and a fresh try counter stay in the session until ValidSms checks them.
            SessionManager.TempAuthCode = code.ToString();
            SessionManager.TempAuthTries = 0;
            // The site name for the message comes from sh_Setting, falling back to
            // ConfigManager.NickName when that is empty.
            var webSiteName = DataAccess.GetSqlResult(DataModule.GetConnection(), "select WebsiteName from sh_Setting").ToStringEmpty();
            webSiteName = webSiteName.IsEmpty() ? ConfigManager.NickName : webSiteName;
            // Outside the cloud, the full message text is composed here and sent through
            // SendSmsNonCloud. In the cloud, only the site name and code are sent, as parameters
            // of the Verify template in SendSms.
            if (ConfigManager.IsCloud.Not())
            {
                List<string> mobileNums = new List<string> { mobile };
                string messageValue = "کاربر عزیز/مشتری گرامی" + Environment.NewLine + "کد اعتبارسنجی شما در " + webSiteName + ": " + code;
                SendSmsNonCloud(mobileNums, messageValue);
            }
            else
            {
                SendSms(mobile, new[] { webSiteName, code.ToString() });
            }
            // Mobile and password wait in the session for ValidSms, which creates the account only
            // after the code matches.
            SessionManager.TempMobile = mobile;
            SessionManager.TempPassword = password;
            // The literal SendSms is the success response of this step.
            return Json("SendSms");
        }

        [HttpPost]
        public JsonNetResult LoginUser(string mobile, string password, bool cookie)
        {
            if (mobile.IsEmpty() || password.IsEmpty())
                throw new Exception("شماره تلفن همراه یا کلمه عبور وارد نشده است");
            if (mobile.IsValidMobile().Not())
                throw new Exception("شماره تلفن همراه صحیح وارد نشده است");
            // The password goes to the service together with the mobile, and a positive UserCode
            // is the only success signal used.
            var getUser = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = mobile, LockSerial = ConfigManager.LockSerial, PassWord = password });
            if (getUser.UserCode <= 0)
                throw new Exception("شماره تلفن همراه یا کلمه عبور اشتباه است");
            // Remember-me: 32 random bytes become a 64-character hex token, because BitConverter
            // joins the bytes with dashes and those dashes are removed.
            if (cookie)
            {
                var bytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(bytes);
                var token = BitConverter.ToString(bytes).Replace("-", "");
                // The database keeps the CodeStringDotNet form of the token, while the cookie
                // keeps it raw. Index applies CodeStringDotNet to the cookie value before looking
                // it up.
                DataAccess.ExecuteCommand(DataModule.GetConnection(), "insert into Sh_LoginToken(Token,MobileNo) VALUES(@Token,@MobileNo)", new { Token = token.CodeStringDotNet(), MobileNo = mobile });
                CookieManager.User = mobile;
                CookieManager.Pass = token;
            }
            SessionManager.LoginInfo = getUser;
            // Cart rows added before login belong to this session id. Giving them the mobile moves
            // them into the logged-in cart, since GetShoppingCart filters by mobile once LoginInfo
            // is set.
            StaticManager
            .ShoppingCartList[ConfigManager.NickName]
            .Where(x => x.SessionId == SessionManager.SessionId)
            .ToList()
            .ForEach(x => { x.UserMobile = SessionManager.LoginInfo.MobileNo; });
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ForgetPass(string mobile)
        {
            if (mobile.IsEmpty())
                throw new Exception("شماره تلفن همراه وارد نشده است");
            if (mobile.IsValidMobile().Not())
                throw new Exception("شماره تلفن همراه صحیح وارد نشده است");
            var checkUser = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = mobile, LockSerial = ConfigManager.LockSerial });
            // A reset is only offered for mobiles the service already knows.
            if (checkUser.UserCode <= 0)
                throw new Exception("این شماره تلفن همراه، قبلا در سایت ثبت نام نکرده است");
            int minSmsCode = 10000;
            int maxSmsCode = 99999;
            // Uses the same five-digit code and counter reset as CreateUser. The cloud and
            // non-cloud branches appear in the opposite order, but they send the same content.
            var code = NextSecureCode(minSmsCode, maxSmsCode);
            SessionManager.TempAuthCode = code.ToString();
            SessionManager.TempAuthTries = 0;
            var webSiteName = DataAccess.GetSqlResult(DataModule.GetConnection(), "select WebsiteName from sh_Setting").ToStringEmpty();
            webSiteName = webSiteName.IsEmpty() ? ConfigManager.NickName : webSiteName;
            if (ConfigManager.IsCloud)
                SendSms(mobile, new[] { webSiteName, code.ToString() });
            else
            {
                string messageValue = $"کاربر عزیز/مشتری گرامی{Environment.NewLine}کد اعتبارسنجی شما در {webSiteName}: {code}";
                List<string> mobileNums = new List<string> { mobile };
                SendSmsNonCloud(mobileNums, messageValue);
            }
            // Only the mobile is kept; the new password arrives later, in ChangePassword.
            SessionManager.TempMobile = mobile;
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ChangePassword(string password)
        {
            // Requires ForgetPass to have stored the mobile and ValidSmsPassword to have removed
            // the code. A code still in the session means it has not been confirmed.
            if (SessionManager.TempMobile.IsEmpty())
                throw new Exception("شماره تلفن همراه وارد نشده است");
            if (SessionManager.TempAuthCode.IsNotEmpty())
                throw new Exception("کد ارسال شده را وارد نمایید");
            var checkUser = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = SessionManager.TempMobile, LockSerial = ConfigManager.LockSerial });
            if (checkUser.UserCode <= 0)
                throw new Exception("شماره تلفن همراه وارد شده اشتباه است");
            // The user record from the service gets the new password and is sent back whole to
            // EditWebUser.
            checkUser.PassWord = password;
            AppTools.ExecuteWebApi<bool>(ValtelixApi.EditWebUser, checkUser);
            // Deletes every remember-me token of this mobile, so old cookies no longer restore a
            // login in Index.
            DataAccess.ExecuteCommand(DataModule.GetConnection(), "delete from Sh_LoginToken where MobileNo=@MobileNo", new { MobileNo = SessionManager.TempMobile });
            // Clears the reset state; TempPassword is removed too, so no sign-up password left by
            // CreateUser survives.
            SessionManager.Remove("TempMobile");
            SessionManager.Remove("TempPassword");
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ValidSms(string code)
        {
            if (code.IsEmpty())
                throw new Exception("کد ارسال شده را وارد نمایید");
            // A wrong code raises the counter before the limit is checked. Example: with
            // maxSmsTries at 5, the fifth wrong entry brings the count to 5, the code and mobile
            // are dropped, and any later entry fails because no code remains to match until a new
            // one is requested.
            if (SessionManager.TempAuthCode != code)
            {
                if (++SessionManager.TempAuthTries >= maxSmsTries)
                {
                    SessionManager.Remove("TempAuthCode");
                    SessionManager.Remove("TempMobile");
                }
                throw new Exception("کد وارد شده صحیح نمیباشد");
            }
            // Both values come from CreateUser; without them there is no account to create.
            if (SessionManager.TempMobile.IsEmpty() || SessionManager.TempPassword.IsEmpty())
                throw new Exception("اطلاعات ارسالی نامعتبر می باشد");
            // The mobile also serves as the web user name of the new account.
            AppTools.ExecuteWebApi<string>(ValtelixApi.AddWebUser, new
            {
                WebUser = SessionManager.TempMobile,
                MobileNo = SessionManager.TempMobile,
                PassWord = SessionManager.TempPassword,
                LockSerial = ConfigManager.LockSerial,
                Application = "ValtelixShopInternet"
            });
            // Clearing all three ends the sign-up flow, so the same code cannot create the account
            // a second time.
            SessionManager.Remove("TempMobile");
            SessionManager.Remove("TempPassword");
            SessionManager.Remove("TempAuthCode");
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ValidSmsPassword(string code)
        {
            if (code.IsEmpty())
                throw new Exception("کد ارسال شده را وارد نمایید");
            // Uses the same counting and dropping as ValidSms.
            if (SessionManager.TempAuthCode != code)
            {
                if (++SessionManager.TempAuthTries >= maxSmsTries)
                {
                    SessionManager.Remove("TempAuthCode");
                    SessionManager.Remove("TempMobile");
                }
                throw new Exception("کد وارد شده صحیح نمیباشد");
            }
            // Only the code is removed on success. TempMobile stays for ChangePassword, which
            // requires the code to be gone.
            SessionManager.Remove("TempAuthCode");
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult ExitUser()
        {
            // The token row of this browser is deleted while the Pass cookie still holds the raw
            // token, before the cookies are removed.
            DataAccess.ExecuteCommand(DataModule.GetConnection(), "delete from Sh_LoginToken where Token=@Token", new { Token = CookieManager.Pass.CodeStringDotNet() });
            CookieManager.Remove("User");
            CookieManager.Remove("Pass");
            SessionManager.Remove("LoginInfo");
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult SaveContactUs(string name, string tell, string email, string subject, string description)
        {
            // Name, phone and message are required; email and subject may be empty.
            if (name.IsEmpty())
                throw new Exception("نام و نام خانوادگی، وارد نشده است");
            if (tell.IsEmpty())
                throw new Exception("تلفن ثابت، وارد نشده است");
            if (description.IsEmpty())
                throw new Exception("متن پیام، وارد نشده است");
            // RegDate is the server's local time.
            DataAccess.ExecuteCommand(DataModule.GetConnection(), "insert into Sh_ContactUs(Name,Tell,Email,Subject,Description,RegDate) VALUES(@Name,@Tell,@Email,@Subject,@Description,@RegDate)", new { Name = name, Tell = tell, Email = email, Subject = subject, Description = description, RegDate = DateTime.Now });
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult AddShoppingCart(long id, int count, string codePartProperty)
        {
            var currentYear = GetCurrentYear();

            // The cart lookup key depends on login: the mobile once logged in, otherwise the
            // session id. Each key is also matched on product id and part.
            ShoppingCartModel isExistItem;
            if (SessionManager.LoginInfo != null)
            {
                isExistItem = StaticManager
                    .ShoppingCartList[ConfigManager.NickName]
                    .FirstOrDefault(x => x.UserMobile == SessionManager.LoginInfo.MobileNo && x.Id == id && x.CodePartProperty.ToStringEmpty() == codePartProperty.ToStringEmpty());
            }
            else
            {
                isExistItem = StaticManager
                    .ShoppingCartList[ConfigManager.NickName]
                    .FirstOrDefault(x => x.SessionId == SessionManager.SessionId && x.Id == id && x.CodePartProperty.ToStringEmpty() == codePartProperty);
            }
            // An existing row just grows by count and is returned, with no new stock or price
            // lookup.
            if (isExistItem != null)
            {
                isExistItem.Count += count;
                return Json(isExistItem);
            }

            var taxTuple = GetTax(currentYear);
            var avarez = taxTuple.Item1;
            var maliyat = taxTuple.Item2;
            // The part condition switches to 'is Null' when no part is given, because a null
            // parameter never equals the column. First requires the product or part row to exist.
            var tblContent = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), "select * from Fn_Sh_KalaPart(" + currentYear + ") where code=@Code and " + (codePartProperty.IsEmpty() ? "CodePartProperty is Null" : "CodePartProperty=@CodePartProperty"), new { Code = id, CodePartProperty = codePartProperty }).First();
            // Out-of-stock or unpriced items are refused: the empty-string response adds nothing
            // to the cart.
            if (tblContent.Mojodi <= 0 || tblContent.KalaPrice <= 0)
                return Json("");
            // Each display price falls back to the other when it is zero. Example:
            // DisplayKalaPrice 0 and DisplayKalaNewPrice 900 make both old and new 900, so no
            // discount shows.
            var shoppingCart = new ShoppingCartModel
            {
                Id = id,
                Count = count,
                DisplayOldPrice = tblContent.DisplayKalaPrice(avarez, maliyat) > 0 ? tblContent.DisplayKalaPrice(avarez, maliyat) : tblContent.DisplayKalaNewPrice(avarez, maliyat),
                DisplayNewPrice = tblContent.DisplayKalaNewPrice(avarez, maliyat) > 0 ? tblContent.DisplayKalaNewPrice(avarez, maliyat) : tblContent.DisplayKalaPrice(avarez, maliyat),
                TaxType = tblContent.TaxType,
                NameKala = tblContent.Name,
                PicThumb = tblContent.PicThumb.ToBase64File(),
                Shenaseh = tblContent.Shenaseh,
                ShenasehKala = tblContent.ShenasehKala,
                UnitName = tblContent.UnitName,
                CodeUnit = tblContent.CodeUnit,
                CodePartProperty = tblContent.CodePartProperty
            };
            // Each named property slot of the part is copied into the cart row.
            if (tblContent.NameProperty01.IsNotEmpty())
                shoppingCart.Property.Add(new PropertyModel
                {
                    PropertyName = tblContent.NameProperty01,
                    PropertyValue = tblContent.Property01,
                    PropertyColor = tblContent.Color01,
                });
            if (tblContent.NameProperty02.IsNotEmpty())
                shoppingCart.Property.Add(new PropertyModel
                {
                    PropertyName = tblContent.NameProperty02,
                    PropertyValue = tblContent.Property02,
                    PropertyColor = tblContent.Color02,
                });
            if (tblContent.NameProperty03.IsNotEmpty())
                shoppingCart.Property.Add(new PropertyModel
                {
                    PropertyName = tblContent.NameProperty03,
                    PropertyValue = tblContent.Property03,
                    PropertyColor = tblContent.Color03,
                });
            if (tblContent.NameProperty04.IsNotEmpty())
                shoppingCart.Property.Add(new PropertyModel
                {
                    PropertyName = tblContent.NameProperty04,
                    PropertyValue = tblContent.Property04,
                    PropertyColor = tblContent.Color04,
                });
            if (tblContent.NameProperty05.IsNotEmpty())
                shoppingCart.Property.Add(new PropertyModel
                {
                    PropertyName = tblContent.NameProperty05,
                    PropertyValue = tblContent.Property05,
                    PropertyColor = tblContent.Color05,
                });
            // A guest row takes the ASP.NET session id, which is also stored as
            // SessionManager.SessionId. That stored value is what the guest lookups in this
            // controller filter on.
            if (SessionManager.LoginInfo != null)
                shoppingCart.UserMobile = SessionManager.LoginInfo.MobileNo;
            else
                shoppingCart.SessionId = SessionManager.SessionId = Session.SessionID;
            // ShoppingCartList is keyed by ConfigManager.NickName, so each site has its own list,
            // shared by all requests to that site.
            StaticManager.ShoppingCartList[ConfigManager.NickName].Add(shoppingCart);
            return Json(shoppingCart);
        }

        [HttpPost]
        public JsonNetResult GetShoppingCart()
        {
            List<ShoppingCartModel> returnData;
            // This owner rule is shared by the cart actions: the mobile when logged in, the
            // session id otherwise.
            if (SessionManager.LoginInfo != null)
            {
                returnData = StaticManager.ShoppingCartList[ConfigManager.NickName]
                .Where(x => x.UserMobile == SessionManager.LoginInfo.MobileNo)
                .ToList();
            }
            else
            {
                returnData = StaticManager.ShoppingCartList[ConfigManager.NickName]
                .Where(x => x.SessionId == SessionManager.SessionId)
                .ToList();
            }
            return Json(returnData);
        }

        [HttpPost]
        public JsonNetResult DeleteShoppingCart(long id, string codePartProperty)
        {
            if (SessionManager.LoginInfo != null)
            {
                // RemoveAll drops every row of this owner with that id and part, including
                // duplicates.
                StaticManager
                .ShoppingCartList[ConfigManager.NickName]
                .RemoveAll(x => x.UserMobile == SessionManager.LoginInfo.MobileNo && x.Id == id && x.CodePartProperty.ToStringEmpty() == codePartProperty.ToStringEmpty());
            }
            else
            {
                StaticManager
                .ShoppingCartList[ConfigManager.NickName]
                .RemoveAll(x => x.SessionId == SessionManager.SessionId && x.Id == id && x.CodePartProperty.ToStringEmpty() == codePartProperty.ToStringEmpty());
            }
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult CheckCompletePersonelInfo(List<ShoppingCartModel> model)
        {
            if (SessionManager.LoginInfo != null)
            {
                // Posted counts overwrite the stored ones. Each posted row must already be in the
                // logged-in cart, because First throws when nothing matches.
                model?.ForEach(x =>
                {
                    var itemUpdate = StaticManager
                    .ShoppingCartList[ConfigManager.NickName]
                    .First(k => k.UserMobile == SessionManager.LoginInfo.MobileNo && k.Id == x.Id && k.CodePartProperty == x.CodePartProperty);
                    itemUpdate.Count = x.Count;
                });
                // The answer codes are 1 when a full name other than a lone dash is on file, 0
                // when it is missing, and 2 when nobody is logged in, in which case the counts are
                // not saved.
                var result = SessionManager.LoginInfo.FullName.IsNotEmpty() && SessionManager.LoginInfo.FullName.Trim() != "-";
                return Json(result ? "1" : "0");
            }
            return Json("2");
        }

        [HttpPost]
        public JsonNetResult SavePersonalInfo(string fullName, string email, string birthDate, string tell, string city, string passNo, string address)
        {
            // A lone dash counts as no name, the same rule CheckCompletePersonelInfo applies.
            if (fullName.IsEmpty() || fullName.Trim() == "-")
                throw new Exception("نام و نام خانوادگی و یا نام شرکت، وارد نشده است");
            // The session user is mapped into a WebUserModel, its fields are overwritten, and it
            // is sent to EditWebUser. It then becomes the new LoginInfo, so later pages show the
            // edit without reloading the user from the service.
            var model = SessionManager.LoginInfo.MappingModel<WebUserModel>();
            model.Email = email;
            model.BirthDate = birthDate;
            model.FullName = fullName;
            model.TelNo = tell;
            model.CodeShahr = city;
            model.PassNo = passNo;
            model.Address = address;
            AppTools.ExecuteWebApi<bool>(ValtelixApi.EditWebUser, model);
            SessionManager.LoginInfo = model;
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult UpdateAddressUser(string address)
        {
            if (address.IsEmpty())
                throw new Exception("آدرس جدید، را وارد کنید");
            // Follows the same update pattern as SavePersonalInfo, touching only Address.
            var model = SessionManager.LoginInfo.MappingModel<WebUserModel>();
            model.Address = address;
            AppTools.ExecuteWebApi<bool>(ValtelixApi.EditWebUser, model);
            SessionManager.LoginInfo = model;
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult SetPriceProduct(string propertyKala, long codeKala)
        {
            var currentYear = GetCurrentYear();
            // propertyKala holds number:value pairs joined by '|'. Example: 01:Red|02:XL adds and
            // Property01=N'Red' and Property02=N'XL', with ToSqlDigits keeping only the digits of
            // the number and ToSqlLiteral doubling any quotes in the value.
            var filter = "";
            if (propertyKala.IsNotEmpty())
                propertyKala.Split('|').ToList().ForEach(x => filter += " and Property" + ToSqlDigits(x.Split(':')[0]) + "=N'" + ToSqlLiteral(x.Split(':')[1]) + "'");
            // top 1 picks the first part row that matches every chosen property.
            var kala = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), "select top 1 Shenaseh,KalaNewPrice,KalaPrice,CodePartProperty,Mojodi,TaxType from Fn_Sh_KalaPart(" + currentYear + ") where code=@CodeKala " + filter, new { CodeKala = codeKala }).FirstOrDefault();
            if (kala != null)
            {
                var taxTuple = GetTax(currentYear);
                var displayKalaPrice = kala.DisplayKalaPrice(taxTuple.Item1, taxTuple.Item2);
                var displayKalaNewPrice = kala.DisplayKalaNewPrice(taxTuple.Item1, taxTuple.Item2);
                // The reply is four '|'-separated fields: Shenaseh, the display price (the new
                // price if positive, otherwise the regular one) formatted by Text.ToNumber,
                // CodePartProperty, and Mojodi.
                return Json(kala.Shenaseh + "|" + Text.ToNumber(displayKalaNewPrice > 0 ? displayKalaNewPrice : displayKalaPrice) + "|" + kala.CodePartProperty + "|" + kala.Mojodi);
            }
            // No match gives four empty fields, which keeps the same shape for the client.
            return Json("|||");
        }

        [HttpPost]
        public JsonNetResult SaveFactor()
        {
            try
            {
                // Tax and toll rates are percentages, so 100 stands for the whole amount.
                int hundredPercent = 100;
                // One web-service session id is used for every call in this request; the catch
                // block clears it with ClearSessionId.
                var sessionId = StaticManager.GetSessionId();
                var setting = AppTools.ExecuteWebApi<EShopConfigSetting>(ValtelixWeb.GetEShopSetting, null, sessionId);

                // Without a document type the sale cannot be recorded, so the order is refused.
                if (setting.DocumentType.ToLong() <= 0)
                {
                    throw new Exception("ادامه خرید امکان پذیر نمی باشد");
                }

                long code;

                // With IsNewCorrespondent, each buyer gets a customer record matched by mobile,
                // created on the first order from the default groups. Otherwise every order goes
                // to the single DefaultCustomer.
                if (setting.IsNewCorrespondent)
                {
                    if (setting.DefaultCustomerGroup.ToLong() <= 0 || setting.DefaultDetailAccountGroup.ToLong() <= 0)
                    {
                        throw new Exception("ادامه خرید امکان پذیر نمی باشد");
                    }

                    // The lookup filter is a WHERE clause string sent to GetCustomerList, sorted
                    // by Code.
                    var param = new FilterParamModel
                    {
                        Filter = $" WHERE MobileNo = '{SessionManager.LoginInfo.MobileNo}'",
                        Sort = "Code"
                    };

                    var checkCustomerExist = AppTools.ExecuteWebApi<List<CustomerParamModel>>(ValtelixWeb.GetCustomerList, param, sessionId);
                    if (checkCustomerExist == null || checkCustomerExist.Count <= 0)
                    {
                        var customerParam = new CustomerParamModel
                        {
                            Code = SessionManager.LoginInfo.CodeTarafH,
                            Name = SessionManager.LoginInfo.FullName,
                            MobileNo = SessionManager.LoginInfo.MobileNo,
                            Address = SessionManager.LoginInfo.Address,
                            BirthDate = SessionManager.LoginInfo.BirthDate,
                            CityCode = SessionManager.LoginInfo.CodeShahr.ToLong(),
                            ProvinceCode = SessionManager.LoginInfo.ProvinceCode.ToLong(),
                            TafsilGroupCode = setting.DefaultDetailAccountGroup,
                            CustomerGroupCode = setting.DefaultCustomerGroup
                        };
                        // A failed insert surfaces its error messages, joined with <br />, as the
                        // exception text. A successful insert returns the new customer code in
                        // ReturnValue.
                        var customerSave = AppTools.ExecuteWebApi<ResultModel>(ValtelixWeb.InsertCustomer, customerParam, sessionId);
                        if (customerSave.Result.Not())
                            throw new Exception(string.Join("<br />", customerSave.ErrorMessage));
                        code = customerSave.ReturnValue.ToLong();
                    }
                    else
                        code = checkCustomerExist.First().Code;
                }
                else
                {
                    if (setting.DefaultCustomer.ToLong() <= 0)
                    {
                        throw new Exception("ادامه خرید امکان پذیر نمی باشد");
                    }

                    code = setting.DefaultCustomer;
                }

                // The warehouse is the first anbar row with AnbarType 2. The same code is used in
                // the header and in the price query.
                long storeCode = DataAccess.GetSqlResult(DataModule.GetConnection(), "select top 1 code from anbar where AnbarType=2").ToLong();
                var currentTime = DateTime.Now;
                // Header contact details come from the session user. Factor time and date are
                // taken from one DateTime value, so they agree.
                var saleHeader = new SaleDocumentHeaderParamModel
                {
                    StoreCode = storeCode,
                    CustomerCode = code,
                    CustomerDesc = SessionManager.LoginInfo.FullName,
                    WebUserCode = SessionManager.LoginInfo.UserCode,
                    DocumentTypeCode = setting.DocumentType.ToLong(),
                    FactorTime = currentTime.GetFullTime(),
                    FactorDatePersian = currentTime.GetSystemDate(),
                    EtcTel = SessionManager.LoginInfo.MobileNo,
                    ProductDeliveryAddress = SessionManager.LoginInfo.Address,
                    Summery = $"تلفن همراه: {SessionManager.LoginInfo.MobileNo}   آدرس: {SessionManager.LoginInfo.Address}",
                };

                long documentType = setting.DocumentType.ToLong();
                // Prices are fetched once for this store, document type and date, then matched to
                // cart rows by product code.
                var prParam = new ProductPricesParamModel { StoreCode = storeCode, DocumentTypeCode = documentType, Date = currentTime.GetSystemDate(), IsShopMode = false, Search = "" };
                var productPrices = AppTools.ExecuteWebApi<List<ProductPriceModel>>(ValtelixWeb.GetProductPrices, prParam, sessionId);
                var articles = new List<SaleDocumentArticleModel>();
                // Only the logged-in user's rows are ordered. The query is lazy, so it is
                // evaluated when the loop starts.
                var shoppingCartList = StaticManager.ShoppingCartList[ConfigManager.NickName].Where(x => x.UserMobile == SessionManager.LoginInfo.MobileNo);
                foreach (var product in shoppingCartList)
                {

                    var item = new SaleDocumentArticleModel
                    {
                        ProductId = product.ShenasehKala,
                        UnitCode = product.CodeUnit,
                        Amount = product.Count,

                    };

                    // A cart row without a price entry is still added, with only product, unit and
                    // amount set.
                    if (productPrices.Any(p => p.Code == product.Id))
                    {
                        decimal taxAndToll = 0;
                        var price = productPrices.First(p => p.Code == product.Id);
                        // The gross line total, rounded to whole units. It becomes SumPrice unless
                        // a tax branch below replaces it.
                        decimal sumUnit = Math.Round(price.SalePrice * product.Count, 0);

                        // Tax types above 1 get tax and toll; the other types carry only the
                        // cart's display discount.
                        if (product.TaxType > 1)
                        {
                            decimal netUnitPrice, sumUnitTax;
                            // Prices that include tax are split back to net. Example: SalePrice
                            // 1090, Count 2, Tax 6, Toll 3, no discount gives grossSum 2180 and
                            // sumUnit = round(218000 / 109) = 2000. That makes taxAndToll 180, Tax
                            // = round(6 * 2000 / 100) = 120 and Toll 60, with SumPrice 2000.
                            if (price.TaxInPrice && product.Count > 0)
                            {
                                sumUnitTax = price.SalePrice * hundredPercent;

                                netUnitPrice = Math.Round((sumUnitTax / (hundredPercent + price.Tax + price.Toll)).ToDecimal(), 0);
                                // Without a discount, the net is worked out from the rounded gross
                                // line, so net plus tax and toll equals the gross exactly.
                                if (price.Discount == 0)
                                {
                                    var grossSum = Math.Round(product.Count * price.SalePrice, 0);

                                    sumUnitTax = grossSum * hundredPercent;
                                    sumUnit = Math.Round((sumUnitTax / (hundredPercent + price.Tax + price.Toll)).ToDecimal(), 0);
                                    taxAndToll = grossSum - sumUnit;
                                }
                                else
                                {
                                    // With a discount, the net line is the count times the rounded
                                    // net unit price. The discount is capped at that line, which
                                    // changes the fetched price entry itself, and tax applies to
                                    // what remains. Example: net unit 1000, Count 2, Discount 50
                                    // gives taxAndToll = round(9 * 1950 / 100) = 176, Tax 117 and
                                    // Toll 59.
                                    sumUnit = Math.Round(product.Count * netUnitPrice, 0);
                                    if (price.Discount > sumUnit)
                                        price.Discount = sumUnit;

                                    taxAndToll = Math.Round((((price.Toll + price.Tax) * (sumUnit - price.Discount)) / hundredPercent).ToDecimal(), 0);
                                }
                            }
                            else
                            {
                                // Prices without tax keep the gross line and add tax and toll on
                                // top of it after the discount.
                                taxAndToll = Math.Round((((price.Toll + price.Tax) * (sumUnit - price.Discount)) / hundredPercent).ToDecimal(), 0);
                            }
                            // Tax alone is computed on the same base, and toll is what remains of
                            // the combined amount. Both parts are whole numbers, so Tax plus Toll
                            // always equals taxAndToll.
                            item.Tax = Math.Round(((price.Tax * (sumUnit - price.Discount)) / hundredPercent).ToDecimal(), 0);
                            item.Toll = Math.Round((taxAndToll - item.Tax).ToDecimal());
                        }
                        else
                        {
                            // The discount is the gap between the cart's old and new display
                            // prices times the count. Example: 1200 and 1000 for 3 units give 600.
                            item.Discount = product.Count * (product.DisplayOldPrice - product.DisplayNewPrice);
                        }

                        item.SumPrice = sumUnit;
                    }
                    articles.Add(item);
                }
                // The document carries only sale articles; transfer articles and payment parts are
                // sent as empty lists.
                var documentSaveList = new FactorInsertParamModel
                {
                    Header = saleHeader,
                    Artikles = articles,
                    TrsArtikles = new List<TrsDocumentArticleParamModel>(),
                    PaymentPartList = new List<PaymentPartDetailModel>()
                };

                var docCode = AppTools.ExecuteWebApi<ShopSaveResult>(ValtelixWeb.InsertFactor, documentSaveList, sessionId);

                // A positive document code means the sale was saved. Only then is the user's cart
                // emptied and the code returned.
                if (docCode.Code.ToLong() > 0)
                {
                    StaticManager.ShoppingCartList[ConfigManager.NickName].RemoveAll(x => x.UserMobile == SessionManager.LoginInfo.MobileNo);
                    return Json(docCode.Code);
                }
                throw new Exception("خطایی رخ داد");
            }
            catch (Exception ex)
            {
                // Any failure clears the web-service session id obtained above and appends the
                // stack trace, stamped with date and time, to App_Attachments/error.log.
                StaticManager.ClearSessionId();
                DateTime now = DateTime.Now;
                var errorMessage = $"ERROR_LOG SaveFactor, date={now.GetSystemDate()}, time={now.GetTime()}, errorMessage= {ex.StackTrace}{Environment.NewLine}";
                System.IO.File.AppendAllText(Server.MapPath("~/App_Attachments/error.log"), errorMessage);
                // Messages containing 403: pass through RemoveLeft(4) before being rethrown, and
                // other messages are rethrown unchanged. Either way the caller receives a new
                // exception that carries only the message.
                if (ex.Message.ToLower().Contains("403:"))
                {
                    throw new Exception(ex.Message.RemoveLeft(4));
                }

                throw new Exception(ex.Message);
            }
        }

        [HttpPost]
        public JsonNetResult PagingProductList(int codeGroup, int pageNo, string filter, long minPrice, long maxPrice, bool isExist)
        {
            var currentYear = GetCurrentYear();
            var sqlFilter = "";
            // The filter holds groups joined by '^', options within a group joined by '|', and
            // each option is number:name:value. Options are ORed inside a group and groups are
            // ANDed. Example: 01:Color:Red|01:Color:Blue^02:Size:L gives ((NameProperty01=N'Color'
            // AND Property01=N'Red') or (...Blue)) and ((NameProperty02=N'Size' AND
            // Property02=N'L')).
            if (filter.IsNotEmpty())
            {
                var tblFilter = filter.Split('^');
                foreach (var sql in tblFilter)
                {
                    sqlFilter += sqlFilter.IsNotEmpty() ? " and (" : "(";
                    var propertyFilter = "";
                    var sqlFilterItem = sql.Split('|');
                    foreach (var sqlItem in sqlFilterItem)
                    {
                        var f = sqlItem.Split(':');
                        propertyFilter += (propertyFilter.IsNotEmpty() ? " or " : "") + "(NameProperty" + ToSqlDigits(f[0]) + "=N'" + ToSqlLiteral(f[1]) + "' AND Property" + ToSqlDigits(f[0]) + "=N'" + ToSqlLiteral(f[2]) + "')";
                    }
                    sqlFilter += propertyFilter + ")";
                }
            }
            // A paged query over GetSqlCommandProductList with pageRecordCount rows per page. The
            // group may sit at any of the three levels, and isExist keeps only rows with Mojodi
            // above zero. The price range tests coalesce(KalaNewPrice,KalaPrice,0), the stored
            // prices, not the display prices computed below.
            var productList = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), GetSqlCommandProductList(currentYear), pageNo, "shenaseh", "where (g3Code = " + codeGroup + " or g2Code = " + codeGroup + " or g1Code = " + codeGroup + ")" + (isExist ? " and Mojodi>0" : "") + " and coalesce(KalaNewPrice,KalaPrice,0)>=" + minPrice + " and coalesce(KalaNewPrice,KalaPrice,0)<=" + maxPrice + (sqlFilter.IsNotEmpty() ? $" and ({sqlFilter})" : ""), "*", pageRecordCount);
            var taxTuple = GetTax(currentYear);
            foreach (var item in productList)
            {
                // The prices sent to the client are replaced by the display prices computed with
                // the year's Avarez and Maliyat, and the thumbnail is converted with ToBase64File
                // for the JSON.
                item.KalaPrice = item.DisplayKalaPrice(taxTuple.Item1, taxTuple.Item2);
                item.KalaNewPrice = item.DisplayKalaNewPrice(taxTuple.Item1, taxTuple.Item2);
                item.PicThumbString = item.PicThumb.ToBase64File();
                // CodePartProperty is normalised through ToStringEmpty, the form in which the cart
                // actions compare part codes.
                item.CodePartProperty = item.CodePartProperty.ToStringEmpty();
                // Named properties are listed per product, as in AddShoppingCart.
                if (item.NameProperty01.IsNotEmpty())
                    item.Property.Add(new PropertyModel
                    {
                        PropertyName = item.NameProperty01,
                        PropertyValue = item.Property01,
                        PropertyColor = item.Color01,
                    });
                if (item.NameProperty02.IsNotEmpty())
                    item.Property.Add(new PropertyModel
                    {
                        PropertyName = item.NameProperty02,
                        PropertyValue = item.Property02,
                        PropertyColor = item.Color02,
                    });
                if (item.NameProperty03.IsNotEmpty())
                    item.Property.Add(new PropertyModel
                    {
                        PropertyName = item.NameProperty03,
                        PropertyValue = item.Property03,
                        PropertyColor = item.Color03,
                    });
                if (item.NameProperty04.IsNotEmpty())
                    item.Property.Add(new PropertyModel
                    {
                        PropertyName = item.NameProperty04,
                        PropertyValue = item.Property04,
                        PropertyColor = item.Color04,
                    });
                if (item.NameProperty05.IsNotEmpty())
                    item.Property.Add(new PropertyModel
                    {
                        PropertyName = item.NameProperty05,
                        PropertyValue = item.Property05,
                        PropertyColor = item.Color05,
                    });
            }
            return Json(productList);
        }

        [HttpPost]
        public JsonNetResult SearchProduct(string search)
        {
            var currentYear = GetCurrentYear();
            // Matches products whose name contains the search text, with @Search passed as a
            // parameter inside the LIKE pattern. A product linked to several groups appears once
            // per group, and rows are ordered by group name.
            var command = $@"
                 SELECT CodeGroup = G.Code
                       ,NameGroup =  G.Name
                       ,kala.Code
                       ,kala.Name 
                  FROM Sh_PartGroup G
                 INNER JOIN sh_PartGroupLinkKala Pk ON Pk.CodePartGroup = G.Code
                 INNER JOIN Fn_Sh_KalaPart({currentYear}) kala ON Pk.CodePart = Kala.Code
                 WHERE kala.Name LIKE N'%' + @Search + '%' 
                 ORDER BY G.Name
                ";
            var productList = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), command, new { Search = search });
            return Json(productList);
        }

        [HttpPost]
        public JsonNetResult ChangePassProfile(string pass, string passNew, string passNewRepeat)
        {
            if (pass.IsEmpty() || passNew.IsEmpty() || passNewRepeat.IsEmpty())
                throw new Exception("مقادیر وارد نشده است");
            // The current password is checked against the value held in LoginInfo, not against the
            // service.
            if (pass != SessionManager.LoginInfo.PassWord)
                throw new Exception("کلمه عبور فعلی، درست وارد نشده است");
            if (passNew != passNewRepeat)
                throw new Exception("کلمه عبور جدید با تکرار آن یکسان نمیباشد");
            // The user record is reloaded from the service before the new password is written
            // back.
            var checkUser = AppTools.ExecuteWebApi<WebUserModel>(ValtelixApi.GetWebUserInfo, new { MobileNo = SessionManager.LoginInfo.MobileNo, LockSerial = ConfigManager.LockSerial });
            if (checkUser.UserCode <= 0)
                throw new Exception("شماره تلفن همراه وارد شده اشتباه است");
            checkUser.PassWord = passNew;
            AppTools.ExecuteWebApi<bool>(ValtelixApi.EditWebUser, checkUser);
            // Deletes the remember-me tokens of this mobile, as ChangePassword does, and keeps the
            // new password in the session for the next check here.
            DataAccess.ExecuteCommand(DataModule.GetConnection(), "delete from Sh_LoginToken where MobileNo=@MobileNo", new { MobileNo = SessionManager.LoginInfo.MobileNo });
            SessionManager.LoginInfo.PassWord = passNew;
            return Json(true);
        }

        [HttpPost]
        public JsonNetResult LikeProduct(bool isLike, long codeKala, long? codePart)
        {
            if (isLike)
            {
                // The insert is guarded by not exists, with isnull(...,-1) on both sides so that a
                // null part matches a null part. Liking twice leaves one row.
                DataAccess.ExecuteCommand(DataModule.GetConnection(), "if not exists(select * from Sh_FavoriteList where CodeKala=@CodeKala and isnull(CodePart,-1)=isnull(@CodePart,-1) and WebUserCode=@WebUserCode) insert into Sh_FavoriteList(CodeKala,CodePart,WebUserCode) VALUES(@CodeKala,@CodePart,@WebUserCode)", new { CodeKala = codeKala, CodePart = codePart, WebUserCode = SessionManager.LoginInfo.UserCode });
            }
            else
            {
                // For a null part the condition switches to 'is Null', because CodePart=@CodePart
                // never matches a null.
                DataAccess.ExecuteCommand(DataModule.GetConnection(), "Delete from Sh_FavoriteList where CodeKala=@CodeKala and WebUserCode=@WebUserCode and " + (codePart != null ? "CodePart=@CodePart" : "CodePart is Null"), new { CodeKala = codeKala, CodePart = codePart, WebUserCode = SessionManager.LoginInfo.UserCode });
            }
            return Json(true);
        }

        public static List<SelectListItem> GetProvinces(string provinceCode)
        {
            var result = new List<SelectListItem>();
            // Every province becomes an item, and the one matching provinceCode is selected.
            StaticManager.Provinces.ToList().ForEach(x => result.Add(new SelectListItem
            {
                Text = x.Value,
                Value = x.Key,
                Selected = x.Key == provinceCode
            }));
            return result;
        }

        public static List<SelectListItem> GetCities(string provinceCode, string cityCode)
        {
            // A null province falls back to the first entry of StaticManager.Provinces.
            provinceCode = provinceCode ?? StaticManager.Provinces.FirstOrDefault().Key;
            var result = new List<SelectListItem>
            {
                new SelectListItem
                {
                    // The blank item is selected when no city code is given; otherwise the
                    // matching city item is selected.
                    Text = "",
                    Value = "",
                    Selected = string.IsNullOrWhiteSpace(cityCode)
                }
            };
            StaticManager.Cities.Where(x => x.Key.Split('_')[0] == provinceCode).ToList().ForEach(x => result.Add(new SelectListItem
            {
                Text = x.Value,
                Value = x.Key.Split('_')[1],
                Selected = x.Key.Split('_')[1] == cityCode
            }));
            return result;
        }

        /// <summary>
        /// Loads every part row of a product and builds from them the property choices and the part
        /// to show. The product must have rows, since content.First() is the fallback.
        /// </summary>
        private ViewKalaModel GetViewKala(string productId, string productPart)
        {
            var currentYear = GetCurrentYear();
            // There is one row per part of the product, so property values differ between rows.
            var content = DataAccess.GetTempDataSet<KalaPartModel>(DataModule.GetConnection(), "select * from Fn_Sh_KalaPart(" + currentYear + ") where code=@Code", new { Code = productId });
            var pictureContent = DataAccess.GetTempDataSet<KalaPictureModel>(DataModule.GetConnection(), "select * from An_partPicture where codekala=@CodeKala", new { CodeKala = productId });
            // Checks whether the user has marked this product as a favorite; the part condition
            // switches to 'is Null' when no part is given. For guests, UserCode is null, and an
            // equality test against NULL matches no row.
            var isLike = DataAccess.GetSqlResult(DataModule.GetConnection(), "select code from Sh_FavoriteList where CodeKala=@CodeKala and " + (productPart.IsNotEmpty() ? "CodePart=@CodePart" : "CodePart is Null") + " and WebUserCode=@WebUserCode", new { CodeKala = productId, CodePart = productPart, WebUserCode = SessionManager.LoginInfo?.UserCode })
                .ToLong() > 0;
            var taxTuple = GetTax(currentYear);
            var model = new ViewKalaModel
            {
                Avarez = taxTuple.Item1,
                Maliyat = taxTuple.Item2
            };
            // Each slot lists the distinct name, value and colour combinations among the part
            // rows, leaving out empty values. Example: three parts in Red, Red and Blue give two
            // choices.
            var property1 = content.GroupBy(x => new { x.NameProperty01, x.Property01, x.Color01 })
                                    .Where(x => x.Key.Property01.IsNotEmpty())
                                    .Select(x => new PropertyModel
                                    {
                                        PropertyName = x.Key.NameProperty01,
                                        PropertyValue = x.Key.Property01,
                                        PropertyColor = x.Key.Color01,
                                    })
                                    .ToList();
            var property2 = content.GroupBy(x => new { x.NameProperty02, x.Property02, x.Color02 })
                                    .Where(x => x.Key.Property02.IsNotEmpty())
                                    .Select(x => new PropertyModel
                                    {
                                        PropertyName = x.Key.NameProperty02,
                                        PropertyValue = x.Key.Property02,
                                        PropertyColor = x.Key.Color02,
                                    })
                                    .ToList();
            var property3 = content.GroupBy(x => new { x.NameProperty03, x.Property03, x.Color03 })
                                    .Where(x => x.Key.Property03.IsNotEmpty())
                                    .Select(x => new PropertyModel
                                    {
                                        PropertyName = x.Key.NameProperty03,
                                        PropertyValue = x.Key.Property03,
                                        PropertyColor = x.Key.Color03,
                                    })
                                    .ToList();
            var property4 = content.GroupBy(x => new { x.NameProperty04, x.Property04, x.Color04 })
                                    .Where(x => x.Key.Property04.IsNotEmpty())
                                    .Select(x => new PropertyModel
                                    {
                                        PropertyName = x.Key.NameProperty04,
                                        PropertyValue = x.Key.Property04,
                                        PropertyColor = x.Key.Color04,
                                    })
                                    .ToList();
            var property5 = content.GroupBy(x => new { x.NameProperty05, x.Property05, x.Color05 })
                                    .Where(x => x.Key.Property05.IsNotEmpty())
                                    .Select(x => new PropertyModel
                                    {
                                        PropertyName = x.Key.NameProperty05,
                                        PropertyValue = x.Key.Property05,
                                        PropertyColor = x.Key.Color05,
                                    })
                                    .ToList();

            // Only non-empty slots are added, in slot order, so a missing slot shifts the later
            // ones down in model.Property.
            if (property1.IsNotEmpty()) model.Property.Add(property1);
            if (property2.IsNotEmpty()) model.Property.Add(property2);
            if (property3.IsNotEmpty()) model.Property.Add(property3);
            if (property4.IsNotEmpty()) model.Property.Add(property4);
            if (property5.IsNotEmpty()) model.Property.Add(property5);
            // Shows the part whose code equals productPart, falling back to the first row when
            // none matches.
            model.KalaPart = content.FirstOrDefault(x => x.CodePartProperty.ToStringEmpty() == productPart) ?? content.First();
            // The shown part's own values are copied into its Property list together with their
            // slot numbers.
            if (model.KalaPart.NameProperty01.IsNotEmpty())
                model.KalaPart.Property.Add(new PropertyModel
                {
                    PropertyNumber = "01",
                    PropertyName = model.KalaPart.NameProperty01,
                    PropertyValue = model.KalaPart.Property01,
                    PropertyColor = model.KalaPart.Color01,
                });
            if (model.KalaPart.NameProperty02.IsNotEmpty())
                model.KalaPart.Property.Add(new PropertyModel
                {
                    PropertyNumber = "02",
                    PropertyName = model.KalaPart.NameProperty02,
                    PropertyValue = model.KalaPart.Property02,
                    PropertyColor = model.KalaPart.Color02,
                });
            if (model.KalaPart.NameProperty03.IsNotEmpty())
                model.KalaPart.Property.Add(new PropertyModel
                {
                    PropertyNumber = "03",
                    PropertyName = model.KalaPart.NameProperty03,
                    PropertyValue = model.KalaPart.Property03,
                    PropertyColor = model.KalaPart.Color03,
                });
            if (model.KalaPart.NameProperty04.IsNotEmpty())
                model.KalaPart.Property.Add(new PropertyModel
                {
                    PropertyNumber = "04",
                    PropertyName = model.KalaPart.NameProperty04,
                    PropertyValue = model.KalaPart.Property04,
                    PropertyColor = model.KalaPart.Color04,
                });
            if (model.KalaPart.NameProperty05.IsNotEmpty())
                model.KalaPart.Property.Add(new PropertyModel
                {
                    PropertyNumber = "05",
                    PropertyName = model.KalaPart.NameProperty05,
                    PropertyValue = model.KalaPart.Property05,
                    PropertyColor = model.KalaPart.Color05,
                });
            model.KalaPicture = pictureContent;
            model.IsLike = isLike;
            return model;
        }

        private static void SendSms(string mobile, string[] parameter)
        {
            // A blank mobile sends nothing.
            if (!string.IsNullOrWhiteSpace(mobile))
            {
                // Each message gets a fresh session id, built from a new Guid and the current time
                // through CodeStringDotNet.
                string sessionId = Text.CodeStringDotNet(Guid.NewGuid() + DateTime.Now.GetFullTime());
                AppTools.ExecuteWebApi<bool>(ValtelixApi.SmsSender, new
                {
                    SessionId = sessionId,
                    TemplateName = "Verify",
                    MobileNo = mobile,
                    Parameter = parameter,
                    Mode = 3
                });
            }
        }

        private static void SendSmsNonCloud(List<string> mobileNums, string message)
        {
            // A null or empty list sends nothing. Otherwise there is one call per number, all
            // sharing the session id from StaticManager.GetSessionId.
            if (mobileNums != null && mobileNums.Any())
            {
                var sessionId = StaticManager.GetSessionId();
                foreach (var mobile in mobileNums)
                {
                    AppTools.ExecuteWebApi<BaseCommandResponse<bool>>(
                        ValtelixWeb.SendSmsNonCloud,
                        new { MobileNum = mobile, Message = message },
                        sessionId);
                }
            }
        }

        /// <summary>
        /// Draws four random bytes as an unsigned integer and maps it into the range by remainder.
        /// Example: min 10000, max 99999 and a drawn value of 90000 give 10000 + 90000 % 89999 =
        /// 10001.
        /// </summary>
        private static int NextSecureCode(int minValue, int maxValue)
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[4];
                rng.GetBytes(bytes);
                var value = BitConverter.ToUInt32(bytes, 0);
                return (int)(minValue + value % (uint)(maxValue - minValue));
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside an N'...' literal built by string
        /// concatenation; null stays null. Example: it's becomes it''s.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Keeps only digit characters, so the property number adds nothing but digits to a column
        /// name; null becomes empty. Example: 0a1 becomes 01.
        /// </summary>
        private static string ToSqlDigits(string value)
        {
            return new string((value ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// The base query for product lists. A product is reached through its link to a third-level
        /// group whose parent and grandparent must both exist, because every join is inner. Callers
        /// append their own where clause, using either the G1 to G3 aliases or the G1Code to G3Code
        /// columns.
        /// </summary>
        public string GetSqlCommandProductList(long currentYear)
        {
            return $@"
                       SELECT PageRecordCount = {pageRecordCount}
                             ,G3Code = G3.Code
                             ,G2Code = G2.Code
                             ,G1Code = G1.Code
                             ,kala.*
                         FROM Sh_PartGroup G3
                        INNER JOIN Sh_PartGroup G2 ON G2.Code = G3.ParentCode
                        INNER JOIN Sh_PartGroup G1 ON G1.Code = G2.ParentCode
                        INNER JOIN sh_PartGroupLinkKala Pk ON Pk.CodePartGroup = G3.Code
                        INNER JOIN Fn_Sh_KalaPart({currentYear}) kala ON Pk.CodePart = Kala.Code
                       ";
        }

        /// <summary>
        /// Makes two lookups against dbo.GetAvarezMaliyatValue for the year, one per column. Item1
        /// is Avarez and Item2 is Maliyat, the order in which every caller reads them.
        /// </summary>
        public static Tuple<decimal, decimal> GetTax(long currentYear)
        {
            var avarez = DataAccess.GetSqlResult(DataModule.GetConnection(), "Select Avarez from dbo.GetAvarezMaliyatValue(" + currentYear + ",17)").ToDecimal();
            var maliyat = DataAccess.GetSqlResult(DataModule.GetConnection(), "Select Maliyat from dbo.GetAvarezMaliyatValue(" + currentYear + ",17)").ToDecimal();
            return new Tuple<decimal, decimal>(avarez, maliyat);
        }

        public static long GetCurrentYear()
        {
            // Finds the HS_SalMali row whose Start_DateM to End_DateM range contains today and
            // returns its Code. Today's date, as GetSystemDateToSql renders it, is placed directly
            // into the SQL text.
            var command = $@"
                SELECT Code
                FROM HS_SalMali
                WHERE {DateExtensions.GetSystemDateToSql(DateTime.Now, false)} BETWEEN Start_DateM ANd End_DateM
                ";
            return DataAccess.GetSqlResult(DataModule.GetConnection(), command).ToLong();
        }
    }
}
