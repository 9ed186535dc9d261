/*
 * Drives the storefront through its HTTP handlers with Browser and checks the answers, and in some
 * tests the database rows behind them. NewMobile picks a fresh number. SignedUp registers that
 * number and confirms it with the code read from the SMS stub's log, and SignedIn also logs in.
 * Products, Add, Cart and Continue post the listing and cart forms. Sign-in and cart live in each
 * Browser's cookies, so every step of one visitor must use the same Browser. The tests rely on
 * fixed catalogue rows (product codes, groups, property values) being present.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using IxteLin.Models.Admin;
using Newtonsoft.Json.Linq;
using Utils;
using Xunit;

namespace IxteLin.Tests
{
    // The storefront pages and handlers over HTTP through HomeController on the running site; each test makes its own visitors and users.
    [Collection("site")]
    public class StorefrontTests
    {
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// Eleven digits: "0915" plus a number in [1000000, 9999999), e.g. 09151234567, so each
        /// call almost surely gives a number no user has yet.
        /// </summary>
        private static string NewMobile() => "0915" + Rnd.Next(1000000, 9999999);

        private static string SmsCode(string mobile)
        {
            // Reads the newest log line that names the number, so after a second send the newer
            // code is read. Last throws if no line names it.
            var line = File.ReadAllLines(Path.Combine(SiteFixture.Root, "stubs/StandIn/data/sms.log")).Last(l => l.Contains(mobile));
            // Takes the last five-digit run that has only non-digits after it, e.g. a line ending
            // "48213." gives "48213"; with no match the result is empty.
            return Regex.Match(line, @"(\d{5})\D*$").Groups[1].Value;
        }

        private static Browser SignedUp(string mobile)
        {
            var b = new Browser();
            // CreateUser answers the JSON string "SendSms". ValidSms runs on the same Browser, so
            // the same cookies go with it.
            Assert.Equal("\"SendSms\"", b.Post("/Home/CreateUser", "mobile", mobile, "password", "pw1"));
            Assert.Equal("true", b.Post("/Home/ValidSms", "code", SmsCode(mobile)));
            return b;
        }

        private static Browser SignedIn(out string mobile)
        {
            mobile = NewMobile();
            var b = SignedUp(mobile);
            Assert.Equal("true", b.Post("/Home/LoginUser", "mobile", mobile, "password", "pw1", "cookie", "false"));
            return b;
        }

        /// <summary>
        /// City "6" is one that GetCity lists for province "3"; the other fields are fixed values.
        /// </summary>
        private static void SaveDetails(Browser b, string name) =>
            Assert.Equal("true", b.Post("/Home/SavePersonalInfo", "fullName", name, "email", "t@example.com", "birthDate", "1370/01/01",
                "tell", "02100000000", "city", "6", "passNo", "7100000000", "address", "شیراز، خیابان آزمون"));

        /// <summary>
        /// Each call uses a fresh guest Browser for page 1, with prices from 0 to 999999999999.
        /// Filter entries look like "01:رنگ:سفید" and are joined by "^".
        /// </summary>
        private static JArray Products(int group, string filter = "", bool inStock = false) =>
            JArray.Parse(new Browser().Post("/Home/PagingProductList", "codeGroup", group.ToString(), "pageNo", "1", "filter", filter,
                "minPrice", "0", "maxPrice", "999999999999", "isExist", inStock ? "true" : "false"));

        // A product (combination) in stock; plain: one without properties.
        private static JToken InStock(bool plain = false) =>
            Products(1, "", true).Concat(Products(2, "", true)).First(p => !plain || (string)p["CodePartProperty"] == "");

        /// <summary>
        /// Only Code and CodePartProperty are read, so a row from Products or a hand-made JObject
        /// with those two keys works.
        /// </summary>
        private static string Add(Browser b, JToken p, int count = 1) =>
            b.Post("/Home/AddShoppingCart", "id", (string)p["Code"], "count", count.ToString(), "codePartProperty", (string)p["CodePartProperty"]);

        private static JArray Cart(Browser b) => JArray.Parse(b.Post("/Home/GetShoppingCart"));

        /// <summary>
        /// Every cart line is posted with the same count under the indexed names
        /// model[i].Id/Count/CodePartProperty, which MVC binds to a list. A missing
        /// CodePartProperty is sent as "".
        /// </summary>
        private static string Continue(Browser b, JArray cart, int count) =>
            b.Post("/Home/CheckCompletePersonelInfo", cart.SelectMany((x, i) => new[] {
                "model[" + i + "].Id", (string)x["Id"], "model[" + i + "].Count", count.ToString(), "model[" + i + "].CodePartProperty", (string)x["CodePartProperty"] ?? "" }).ToArray());

        private static SqlConnection Db() => new SqlConnection(SiteFixture.ConnectionString);

        [Fact]
        public void HomeShowsShowcasesAndSignsInFromCookie()
        {
            // Null when no showcase is active; the check below is then skipped.
            var showcase = (string)Db().GetSqlResult("select top 1 Name from Sh_Vitrin where IsActive=1 order by OrderView");
            var home = WebUtility.HtmlDecode(new Browser().Page("/"));
            // The expected text is the name after ConvertArabicToPersian, compared with the
            // HTML-decoded page.
            if (showcase != null) Assert.Contains(showcase.ConvertArabicToPersian(), home);
            Assert.Contains("ورود / ثبت نام", home);

            // The remembered sign-in is a random token, not the coded password, and signing out ends it.
            var mobile = NewMobile();
            var first = SignedUp(mobile);
            Assert.Equal("true", first.Post("/Home/LoginUser", "mobile", mobile, "password", "pw1", "cookie", "true"));
            var cookies = first.Cookies.GetCookies(new Uri(SiteFixture.Address));
            // The Pass cookie must not equal CodeStringDotNet of the password.
            Assert.NotEqual("pw1".CodeStringDotNet(), cookies["Pass"].Value);
            // Each visitor has no session, only copies of first's User and Pass cookies, so the
            // mobile can appear only through those two cookies.
            Func<Browser> returning = () =>
            {
                var r = new Browser();
                r.Cookies.Add(new Uri(SiteFixture.Address), new Cookie("User", cookies["User"].Value));
                r.Cookies.Add(new Uri(SiteFixture.Address), new Cookie("Pass", cookies["Pass"].Value));
                return r;
            };
            Assert.Contains(mobile, returning().Page("/"));
            Assert.Equal("true", first.Post("/Home/ExitUser"));
            // The same cookie values stop working after first's ExitUser, so sign-out is enforced
            // by the site and not only by dropping cookies in the visitor.
            Assert.DoesNotContain(mobile, returning().Page("/"));
        }

        [Fact]
        public void ShopDirectoryListsOnlyLiveShops()
        {
            var page = new Browser().Page("/Home/EShop");
            Assert.Contains("کتاب‌فروشی آوا", page);
            Assert.DoesNotContain("گل‌فروشی یاس", page);
        }

        [Fact] // with the property filter of PagingProductList
        public void CategoryPageAndFilteredProductPages()
        {
            Assert.Contains("تیشرت و پولوشرت", new Browser().Page("/Home/ProductList?id=7"));
            var all = Products(1);
            // Page 1 holds 1 to 20 products, and every row carries the same TotalRowCount.
            Assert.True(all.Count > 0 && all.Count <= 20);
            Assert.All(all, p => Assert.Equal((long)all[0]["TotalRowCount"], (long)p["TotalRowCount"]));

            var white = Products(1, "01:رنگ:سفید");
            Assert.NotEmpty(white);
            Assert.All(white, p => Assert.Equal("سفید", (string)p["Property01"]));
            // Two filters joined by "^" narrow group 7 to exactly one combination.
            var whiteL = Products(7, "01:رنگ:سفید^02:سایز:L");
            Assert.Equal(new[] { "1001-02" }, whiteL.Select(p => (string)p["Shenaseh"]));
            Assert.All(Products(2, "", true), p => Assert.True((long)p["Mojodi"] > 0));
        }

        [Fact]
        public void ProductPageQuickReviewPicturesAndPriceOfAChoice()
        {
            var b = new Browser();
            Assert.Contains("تیشرت نخی مردانه", b.Page("/Home/ShowDetails?id=1&part=4"));
            Assert.Contains("تیشرت نخی مردانه", b.Page("/Home/ShowDetails?id=1"));
            var quick = b.Page("/Home/QuickReview?id=1&part=4");
            Assert.Contains("تیشرت نخی مردانه", quick);
            // QuickReview answers a fragment without a whole-page <html> tag.
            Assert.DoesNotContain("<html", quick);
            Assert.Contains("data:image/png;base64,", b.Page("/Home/ShowAllPicture?id=1"));
            // A matching choice answers a JSON string of four "|" fields: "1001-04", a price with
            // thousands commas, "4" (the part shown above), and a number.
            Assert.Matches("^\"1001-04\\|[0-9,]+\\|4\\|\\d+\"$", b.Post("/Home/SetPriceProduct", "propertyKala", "01:آبی|02:XL", "codeKala", "1"));
            // A combination with no matching part answers four empty fields.
            Assert.Equal("\"|||\"", b.Post("/Home/SetPriceProduct", "propertyKala", "01:آبی|02:M", "codeKala", "1"));
        }

        [Fact]
        public void SearchFindsProductsWithTheirCategory()
        {
            var found = JArray.Parse(new Browser().Post("/Home/SearchProduct", "search", "ماوس"));
            Assert.Contains(found, x => (long)x["Code"] == 7 && (string)x["NameGroup"] == "ماوس و کیبورد");
        }

        [Fact]
        public void CartAddsMergesShowsAndDeletes()
        {
            var p = InStock();
            var guest = new Browser();
            // Adding the same product twice gives one line with Count 2, not two lines.
            Add(guest, p);
            Add(guest, p);
            var cart = Cart(guest);
            Assert.Equal(2, (int)cart.Single()["Count"]);
            Assert.Contains((string)p["Name"], guest.Page("/Home/ShowShoppingCart"));
            // Deleting needs both the code and the property string of the line.
            Assert.Equal("true", guest.Post("/Home/DeleteShoppingCart", "id", (string)p["Code"], "codePartProperty", (string)p["CodePartProperty"]));
            Assert.Empty(Cart(guest));

            string mobile;
            var user = SignedIn(out mobile);
            // Uses a product without properties, so the user's line has an empty CodePartProperty.
            var plain = InStock(true);
            Add(user, plain);
            Add(user, plain);
            Assert.Equal(2, (int)Cart(user).Single()["Count"]);
            // A new guest, and a user who signs in with no guest cart, see none of the signed-in user's lines.
            Assert.Equal("[]", new Browser().Post("/Home/GetShoppingCart"));
            string other;
            // A second new user starts with an empty cart, and the first user's line still has
            // Count 2 afterwards.
            Assert.Empty(Cart(SignedIn(out other)));
            Assert.Equal(2, (int)Cart(user).Single()["Count"]);
        }

        [Fact] // with a validation message and a wrong SMS code
        public void SignUpWithSmsCode()
        {
            var b = new Browser();
            Assert.Equal("ERROR:شماره تلفن همراه یا کلمه عبور وارد نشده است", b.Post("/Home/CreateUser", "mobile", "", "password", "x"));
            var mobile = NewMobile();
            b.Post("/Home/CreateUser", "mobile", mobile, "password", "pw1");
            var code = SmsCode(mobile);
            // The wrong code is 11111 unless that is the real code, in which case it is 22222. One
            // wrong try does not drop the code, since the right one passes next.
            Assert.Equal("ERROR:کد وارد شده صحیح نمیباشد", b.Post("/Home/ValidSms", "code", code == "11111" ? "22222" : "11111"));
            Assert.Equal("true", b.Post("/Home/ValidSms", "code", code));
            Assert.Equal("true", b.Post("/Home/LoginUser", "mobile", mobile, "password", "pw1", "cookie", "false"));
            // A fresh Browser with the same mobile is refused, so the check is against stored
            // users, not the session.
            Assert.StartsWith("ERROR:این شماره تلفن همراه، قبلا", new Browser().Post("/Home/CreateUser", "mobile", mobile, "password", "pw1"));
        }

        [Fact] // with the guest cart passing on sign-in
        public void SignInRememberedGuestCartPassesSignOut()
        {
            var mobile = NewMobile();
            var b = SignedUp(mobile);
            Assert.Equal("ERROR:شماره تلفن همراه یا کلمه عبور اشتباه است", b.Post("/Home/LoginUser", "mobile", mobile, "password", "bad", "cookie", "false"));
            var p = InStock();
            // SignedUp does not log in, so this line is added as a guest.
            Add(b, p);
            Assert.Equal("true", b.Post("/Home/LoginUser", "mobile", mobile, "password", "pw1", "cookie", "true"));
            // With cookie "true", the User cookie holds the mobile itself.
            Assert.Equal(mobile, b.Cookies.GetCookies(new Uri(SiteFixture.Address))["User"].Value);
            // The guest line has moved to the user: UserMobile is the mobile and Id is the product
            // Code.
            var item = Cart(b).Single();
            Assert.Equal(mobile, (string)item["UserMobile"]);
            Assert.Equal((long)p["Code"], (long)item["Id"]);
            Assert.Contains(mobile, b.Page("/Home/Terms"));
            Assert.Equal("true", b.Post("/Home/ExitUser"));
            Assert.DoesNotContain(mobile, b.Page("/"));
        }

        [Fact]
        public void ForgottenPasswordBySmsCode()
        {
            var mobile = NewMobile();
            var b = SignedUp(mobile);
            // Five wrong codes drop the code: the right one no longer passes, nor does a new password.
            Assert.Equal("true", b.Post("/Home/ForgetPass", "mobile", mobile));
            var code = SmsCode(mobile);
            for (var i = 0; i < 5; i++)
                Assert.Equal("ERROR:کد وارد شده صحیح نمیباشد", b.Post("/Home/ValidSmsPassword", "code", code == "11111" ? "22222" : "11111"));
            Assert.Equal("ERROR:کد وارد شده صحیح نمیباشد", b.Post("/Home/ValidSmsPassword", "code", code));
            // After the code is dropped, ChangePassword answers the missing-mobile message, not
            // the missing-code message checked below.
            Assert.Equal("ERROR:شماره تلفن همراه وارد نشده است", b.Post("/Home/ChangePassword", "password", "pw2"));
            Assert.Equal("true", b.Post("/Home/ForgetPass", "mobile", mobile));
            // A new ForgetPass sets the mobile again, but ChangePassword still refuses until a
            // code is confirmed.
            Assert.Equal("ERROR:کد ارسال شده را وارد نمایید", b.Post("/Home/ChangePassword", "password", "pw2"));
            // SmsCode reads the newest log line, so this is the second code.
            Assert.Equal("true", b.Post("/Home/ValidSmsPassword", "code", SmsCode(mobile)));
            Assert.Equal("true", b.Post("/Home/ChangePassword", "password", "pw2"));
            Assert.Equal("true", new Browser().Post("/Home/LoginUser", "mobile", mobile, "password", "pw2", "cookie", "false"));
        }

        [Fact]
        public void ChangePasswordInProfile()
        {
            string mobile;
            var b = SignedIn(out mobile);
            // Checked in order: wrong current password, then a new password that differs from its
            // repeat, then success.
            Assert.Equal("ERROR:کلمه عبور فعلی، درست وارد نشده است", b.Post("/Home/ChangePassProfile", "pass", "bad", "passNew", "pw3", "passNewRepeat", "pw3"));
            Assert.Equal("ERROR:کلمه عبور جدید با تکرار آن یکسان نمیباشد", b.Post("/Home/ChangePassProfile", "pass", "pw1", "passNew", "pw3", "passNewRepeat", "pw4"));
            Assert.Equal("true", b.Post("/Home/ChangePassProfile", "pass", "pw1", "passNew", "pw3", "passNewRepeat", "pw3"));
            Assert.Equal("true", new Browser().Post("/Home/LoginUser", "mobile", mobile, "password", "pw3", "cookie", "false"));
        }

        [Fact]
        public void PersonalDetailsWithProvinceAndCity()
        {
            string mobile;
            var b = SignedIn(out mobile);
            Assert.Contains(JArray.Parse(b.Post("/Home/GetCity", "provinceCode", "3")), c => (string)c["Value"] == "6" && (string)c["Text"] == "شیراز");
            // Only fullName is sent, as "-", and the name check refuses it.
            Assert.Equal("ERROR:نام و نام خانوادگی و یا نام شرکت، وارد نشده است", b.Post("/Home/SavePersonalInfo", "fullName", "-"));
            SaveDetails(b, "نام آزمون");
            var page = b.Page("/Home/PersonalInfo");
            Assert.Contains("نام آزمون", page);
            // The saved city comes back selected in the city list.
            Assert.Contains("<option value=\"6\" selected=\"selected\">", page);
        }

        [Fact] // the "2" / "0" / "1" of CheckCompletePersonelInfo
        public void ContinueAsksSignInThenDetailsThenOrder()
        {
            var guest = new Browser();
            Add(guest, InStock());
            // A guest gets "2".
            Assert.Equal("\"2\"", Continue(guest, Cart(guest), 1));

            string mobile;
            var b = SignedIn(out mobile);
            Add(b, InStock());
            // A signed-in user without saved details gets "0".
            Assert.Equal("\"0\"", Continue(b, Cart(b), 1));
            SaveDetails(b, "نام آزمون");
            // With details saved the answer is "1", and the count 2 sent here replaces the line's
            // Count of 1.
            Assert.Equal("\"1\"", Continue(b, Cart(b), 2));
            Assert.Equal(2, (int)Cart(b).Single()["Count"]);
        }

        [Fact] // taxed lines without a shop discount (headphones, mouse) and an untaxed one (mantou)
        public void OrderSavesInvoiceAndEmptiesCart()
        {
            string mobile;
            var b = SignedIn(out mobile);
            SaveDetails(b, "خریدار آزمون");
            // Hand-made lines with fixed codes and property strings make the invoice rows below
            // predictable; product 7 is added with count 2.
            Add(b, JObject.FromObject(new { Code = 4, CodePartProperty = "12" }));
            Add(b, JObject.FromObject(new { Code = 7, CodePartProperty = "" }), 2);
            Add(b, JObject.FromObject(new { Code = 3, CodePartProperty = "10" }));
            var order = b.Page("/Home/Order");
            Assert.Contains("ماوس بی‌سیم", order);
            // The payable total is taken from the first price element with commas removed, e.g.
            // "1,234,500" → 1234500.
            var payable = long.Parse(Regex.Match(order, "<b class=\"price\">([^<]*)</b>").Groups[1].Value.Replace(",", ""));
            Assert.Equal("ERROR:آدرس جدید، را وارد کنید", b.Post("/Home/UpdateAddressUser", "address", ""));
            Assert.Equal("true", b.Post("/Home/UpdateAddressUser", "address", "شیراز، خیابان دوم"));
            // SaveFactor answers the new invoice code as a bare number.
            var code = long.Parse(b.Post("/Home/SaveFactor"));
            Assert.Empty(Cart(b));
            Assert.Equal(payable, Convert.ToInt64(Db().GetSqlResult("select KhalesSanad from Full_Factor_RizFactor where FC_Code=@Code", new { Code = code })));
            // One Toll per invoice line, ordered by CodeKala; the untaxed line's Toll is 0.
            Assert.Equal(new[] { 0L, 23500, 8400 }, Db().GetTempDataSet<long>("select Toll from RizFactor where FC_Code=@Code order by CodeKala", new { Code = code }));
        }

        [Fact] // a refused invoice
        public void RefusedInvoiceShowsTheServiceMessageAndKeepsTheCart()
        {
            string mobile;
            var b = SignedIn(out mobile);
            SaveDetails(b, "خریدار آزمون");
            // A count of 100000 makes the service refuse the invoice for lack of stock.
            Add(b, InStock(), 100000);
            var result = b.Post("/Home/SaveFactor");
            Assert.StartsWith("ERROR:موجودی کالای", result);
            Assert.Contains("کافی نیست", result);
            // The refused invoice leaves the cart line in place.
            Assert.Single(Cart(b));
        }

        [Fact]
        public void ProfileAndFavourites()
        {
            string mobile;
            var b = SignedIn(out mobile);
            // Likes product 1, part 1; ShowDetails for that part then carries data-like="1".
            Assert.Equal("true", b.Post("/Home/LikeProduct", "isLike", "true", "codeKala", "1", "codePart", "1"));
            Assert.Contains("data-like=\"1\"", b.Page("/Home/ShowDetails?id=1&part=1"));
            var profile = b.Page("/Home/PersonalProfile");
            Assert.Contains(mobile, profile);
            Assert.Contains("تیشرت نخی مردانه", profile);
            Assert.Contains("تیشرت نخی مردانه", b.Page("/Home/GetFavorites"));
            Assert.Equal("true", b.Post("/Home/LikeProduct", "isLike", "false", "codeKala", "1", "codePart", "1"));
            Assert.DoesNotContain("تیشرت نخی مردانه", b.Page("/Home/GetFavorites"));
        }

        [Fact]
        public void ContactFormSavesMessage()
        {
            var b = new Browser();
            // A missing phone is refused even when name and text are given.
            Assert.Equal("ERROR:تلفن ثابت، وارد نشده است", b.Post("/Home/SaveContactUs", "name", "آزمون", "tell", "", "description", "متن"));
            Assert.Equal("true", b.Post("/Home/SaveContactUs", "name", "آزمون", "tell", "02100000000", "email", "t@example.com", "subject", "موضوع", "description", "متن"));
        }

        [Fact]
        public void InformationPagesShowTheirTexts()
        {
            var b = new Browser();
            // The expected texts come from the database. When a text is null or there is no FAQ,
            // the check uses "" and passes for any page.
            var setting = Db().GetTempDataSet<SettingModel>("select * from sh_Setting").First();
            var faq = Db().GetTempDataSet<FaqModel>("select * from Sh_Faq order by Code").FirstOrDefault();
            Assert.Contains(setting.WebsiteAboutUsTopContext ?? "", WebUtility.HtmlDecode(b.Page("/Home/AboutUs")));
            Assert.Contains(setting.WebsitePrivacyContext ?? "", WebUtility.HtmlDecode(b.Page("/Home/Privacy")));
            Assert.Contains(faq == null ? "" : faq.Question, WebUtility.HtmlDecode(b.Page("/Home/Faq")));
            // These pages are only checked to answer 200, which Page asserts.
            foreach (var page in new[] { "Terms", "PageNotFound", "PageExpireDate", "PageUpdating", "Error404", "ContactUs", "Login" })
                b.Page("/Home/" + page);
        }
    }
}
