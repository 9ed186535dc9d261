/*
 * Drives the admin panel's handlers over HTTP as the fixture's site and checks the results through
 * three channels: the handler's JSON or "true" reply, the grids and tree the panel reads back, and
 * the storefront pages that should change with it. Form posts go through Post, which Json, Grid,
 * Node and AddCategory build on. Db and Sql reach the database directly to take snapshots and
 * restore them where no handler can. The "site" collection attribute makes xUnit run these tests
 * one at a time, not in parallel, which they need because they share one settings row and the
 * banner table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;
using Newtonsoft.Json.Linq;
using Utils;
using Xunit;

namespace IxteLin.Tests
{
    // The admin panel's pages and handlers through AdminController over HTTP, on the fixture's site. Each test makes
    // its own rows (named with a fresh key) and puts back what it changes that others read.
    [Collection("site")]
    public class AdminTests
    {
        /// <summary>
        /// A base64 image payload. DataPng wraps it as a data URI. Handlers are fed both forms, and
        /// pages are checked for the bare text.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGNgZGIGIgYIBQAArgAZhy4cnQAAAABJRU5ErkJggg==";
        private const string DataPng = "data:image/png;base64," + Png;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Browser and
        /// its own key.
        /// </summary>
        private readonly Browser _admin = new Browser();
        /// <summary>
        /// Ten hex characters from a fresh Guid, appended to every name a test creates, so
        /// "contains" filters on it match only that test's rows.
        /// </summary>
        private readonly string _key = Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// The form is a flat name, value, name, value array. Convert.ToString turns null into "",
        /// booleans into "True"/"False" and numbers into digits.
        /// </summary>
        private string Post(string handler, params object[] form) => _admin.Post("/Admin/" + handler, form.Select(x => Convert.ToString(x)).ToArray());

        private static JToken Json(string text)
        {
            // Handlers report failure as text starting with "ERROR:". Asserting here fails the
            // test with the server's message instead of a JSON parse error.
            Assert.False(text.StartsWith("ERROR:"), text);
            return JToken.Parse(text);
        }

        /// <summary>
        /// The filter syntax, as used below, is "Field^value^op", with clauses joined by "~" and
        /// alternative values by "|". Extra name/value pairs are appended after pageNo. The cast
        /// throws if the reply is not an array.
        /// </summary>
        private JArray Grid(string handler, string sort, string filter, params object[] more) =>
            (JArray)Json(Post(handler, new object[] { "filter", filter, "sort", sort, "pageNo", 1 }.Concat(more).ToArray()));

        /// <summary>
        /// Opens a fresh connection per call and bypasses HTTP entirely, so it can read state, such
        /// as the settings row or banner table, that no handler returns whole.
        /// </summary>
        private static List<T> Db<T>(string sql) => DataAccess.GetTempDataSet<T>(new SqlConnection(SiteFixture.ConnectionString), sql);

        private static void Sql(string sql, object values = null) => DataAccess.ExecuteCommand(new SqlConnection(SiteFixture.ConnectionString), sql, values);

        private JToken Node(string name)
        {
            var nodes = new List<JToken>(Json(Post("GetTreeProduct")));
            // The loop bound is re-read on each pass, so children appended here are visited too.
            // The whole tree is flattened breadth-first.
            for (var i = 0; i < nodes.Count; i++) nodes.AddRange(nodes[i]["children"] ?? new JArray());
            // Returns null when no node has the name. It would throw on two matches, which the
            // per-test key prevents.
            return nodes.SingleOrDefault(x => (string)x["text"] == name);
        }

        /// <summary>
        /// A parent of -1 makes a top-level group. SaveCategory replies only "true", so the new id
        /// is found by name in the tree.
        /// </summary>
        private long AddCategory(string name, object parent, string picture = null)
        {
            Assert.Equal("true", Post("SaveCategory", "name", name, "parentCode", parent, "picture", picture ?? ""));
            return (long)Node(name)["id"];
        }

        [Fact]
        public void SignInWithTheAccountingAdminAndOut()
        {
            var visitor = new Browser();
            // An empty password gets this exact message. A wrong password, checked next, only has
            // to start with its message.
            Assert.Equal("ERROR:نام کاربری یا کلمه عبور وارد نشده است", visitor.Post("/Admin/LoginAdmin", "userName", "admin", "passWord", ""));
            Assert.StartsWith("ERROR:نام کاربری/کلمه عبور اشتباه است", visitor.Post("/Admin/LoginAdmin", "userName", "admin", "passWord", "admin12"));
            Assert.Equal("true", visitor.Post("/Admin/LoginAdmin", "userName", "admin", "passWord", "admin123"));
            // Once signed in, the login page redirects to an admin page that is not the login page
            // itself. After signing out, it is served with 200 again.
            var login = visitor.Get("/Admin/Login");
            Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
            Assert.StartsWith("/Admin", login.Headers.Location.OriginalString);
            Assert.DoesNotContain("Login", login.Headers.Location.OriginalString);
            visitor.Page("/Admin/Index");

            Assert.Equal("true", visitor.Post("/Admin/ExitLoginAdmin"));
            Assert.Equal(HttpStatusCode.OK, visitor.Get("/Admin/Login").StatusCode);
        }

        [Fact]
        public void EveryAdminViewRenders()
        {
            foreach (var page in new[] { "Index", "Login", "Setting", "FaqList", "ContactUsList", "PrivacyContext", "AboutUsContext", "ProductCategoryList",
                "ProductCategoryDefine", "ProductCategoryDefine?depth=3&code=7", "Vitrine", "ShowAllVitrine", "Layouting", "BannerDefine", "ReorderVitrine" })
                _admin.Page("/Admin/" + page);
        }

        /// <summary>
        /// The logo goes in as a separate argument because the model holds it as bytes. The restore
        /// step passes the old bytes re-encoded as base64.
        /// </summary>
        private string SaveSetting(SettingModel s, string logo)
        {
            return Post("SaveSetting", "active", s.IsActiveWebsite, "color", s.WebsiteColor, "forcolor", s.WebsiteForColor, "pricecolor", s.WebsitePriceColor,
                "logo", logo, "shopType", s.WebsiteShopType, "name", s.WebsiteName, "tel", s.WebsiteTel, "description", s.WebsiteDescription, "email", s.WebsiteEmail,
                "address", s.WebsiteAddress, "telegram", s.WebsiteTelegram, "whatsapp", s.WebsiteWhatsApp, "instagram", s.WebsiteInstagram, "twitter", s.WebsiteTwitter);
        }

        [Fact]
        public void SettingsShowInTheStorefrontAtOnce()
        {
            // Read twice so that old stays an untouched copy for the finally block while changed
            // is edited.
            var old = Db<SettingModel>("select * from sh_Setting").First();
            var changed = Db<SettingModel>("select * from sh_Setting").First();
            changed.WebsiteColor = "";
            // With no main colour the save is refused before anything is written, so no restore is
            // needed yet.
            Assert.Equal("ERROR:رنگ اصلی سایت را مشخص کنید", SaveSetting(changed, ""));
            changed.WebsiteColor = "#123456";
            changed.WebsiteName = "shop " + _key;
            changed.WebsiteShopType = "type " + _key;
            try
            {
                // An inactive site sends the storefront home page to /Home/PageUpdating, while the
                // admin pages keep rendering.
                changed.IsActiveWebsite = false;
                Assert.Equal("true", SaveSetting(changed, DataPng));
                Assert.Equal("/Home/PageUpdating", _admin.Get("/").Headers.Location.OriginalString);
                _admin.Page("/Home/PageUpdating");
                _admin.Page("/Admin/Setting");
                changed.IsActiveWebsite = true;
                Assert.Equal("true", SaveSetting(changed, DataPng));
                var home = _admin.Page("/");
                Assert.Contains(changed.WebsiteName, home);
                Assert.Contains("#123456", home);
                Assert.Contains(Png, home);
                var shops = _admin.Page("/Home/EShop");
                Assert.Contains(changed.WebsiteShopType, shops);
                Assert.Contains(Png, shops);
            }
            finally
            {
                // Puts the original settings back, passing "" when there was no logo, so later
                // tests and other classes see the old storefront.
                Assert.Equal("true", SaveSetting(old, old.WebsiteLogo == null ? "" : Convert.ToBase64String(old.WebsiteLogo)));
            }
        }

        [Fact]
        public void FaqAddOpenEditDelete()
        {
            Assert.Equal("true", Post("SaveFaqDefine", "question", "q " + _key, "answer", "a " + _key));
            // Single proves the save created exactly one row with this key. Grid rows use
            // lower-case keys such as "code", while SetData replies use model names such as
            // "Answer".
            var code = (long)Assert.Single(Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains"))["code"];
            Assert.Equal("a " + _key, (string)Json(Post("SetDataFaqDefine", "code", code))["Answer"]);

            Assert.Equal("true", Post("EditFaqDefine", "code", code, "question", "q " + _key, "answer", "a2 " + _key));
            Assert.Contains("a2 " + _key, _admin.Page("/Home/Faq"));

            Assert.Equal("true", Post("DeleteFaqList", "code", code));
            Assert.Empty(Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains"));
            Assert.DoesNotContain(_key, _admin.Page("/Home/Faq"));
        }

        [Fact]
        public void ContactMessagesListWithSolarDateAndOpenOne()
        {
            // Posted by a fresh Browser through the storefront's contact form, as a visitor would
            // post it.
            Assert.Equal("true", new Browser().Post("/Home/SaveContactUs", "name", "from " + _key, "tell", "02100000000", "email", "a@b.c", "subject", "s", "description", "text " + _key));
            var row = Assert.Single(Grid("LoadGridListContactUs", "Code desc", "Name^" + _key + "^contains"));
            // The grid gives the registration date already formatted, and it must equal today's
            // date formatted by GetSystemDate.
            Assert.Equal(DateTime.Now.GetSystemDate(), (string)row["regdatepersian"]);
            Assert.Equal("text " + _key, (string)Json(Post("SetDataShowContactUs", "code", row["code"]))["Description"]);
        }

        [Fact]
        public void PrivacyAndAboutTextsShowInTheStorefront()
        {
            var old = Db<SettingModel>("select * from sh_Setting").First();
            try
            {
                Assert.Equal("true", Post("SavePrivacyContext", "privacyContext", "p " + _key));
                Assert.Contains("p " + _key, _admin.Page("/Home/Privacy"));
                Assert.Contains("p " + _key, _admin.Page("/Admin/PrivacyContext"));
                Assert.Equal("true", Post("SaveAboutUsContext", "aboutUsTopContext", "top " + _key, "aboutUsBottomContext", "bottom " + _key));
                var about = _admin.Page("/Home/AboutUs");
                Assert.Contains("top " + _key, about);
                Assert.Contains("bottom " + _key, about);
            }
            finally
            {
                // The restores are not asserted, so a failing restore cannot hide the test's own
                // failure.
                Post("SavePrivacyContext", "privacyContext", old.WebsitePrivacyContext);
                Post("SaveAboutUsContext", "aboutUsTopContext", old.WebsiteAboutUsTopContext, "aboutUsBottomContext", old.WebsiteAboutUsBottomContext);
            }
        }

        [Fact]
        public void CategoriesAddRenameDeleteAndTheMenuFollows()
        {
            var top = AddCategory("g1 " + _key, -1);
            var sub = AddCategory("g2 " + _key, top);
            var leaf = AddCategory("g3 " + _key, sub, DataPng);
            try
            {
                // The third group created reports depth 4 in the tree. Its picture shows on its
                // define page and its name shows in the storefront menu.
                Assert.Equal(4, (int)Node("g3 " + _key)["depth"]);
                Assert.Contains(Png, _admin.Page("/Admin/ProductCategoryDefine?depth=3&code=" + leaf));
                Assert.Contains("g3 " + _key, _admin.Page("/"));

                // The edit is sent the bare base64 text, not the data URI, and the page still
                // shows the same picture.
                Assert.Equal("true", Post("EditCategory", "name", "g3b " + _key, "code", leaf, "picture", Png));
                Assert.Contains("g3b " + _key, _admin.Page("/"));
                Assert.Contains(Png, _admin.Page("/Admin/ProductCategoryDefine?depth=3&code=" + leaf));
            }
            finally
            {
                // Children are deleted before their parents: leaf, then sub, then top.
                foreach (var code in new[] { leaf, sub, top }) Assert.Equal("true", Post("DeleteCategory", "code", code));
            }
            Assert.Null(Node("g1 " + _key));
            Assert.DoesNotContain(_key, _admin.Page("/"));
        }

        private long[] Products(string handler, long category)
        {
            // Category 0 sends no codeCategory at all, which the unselected grid is called with.
            var rows = category == 0 ? Grid(handler, "CodePart", "") : Grid(handler, "CodePart", "", "codeCategory", category);
            // Distinct drops repeated product codes. Sorting makes the comparisons below
            // independent of grid order.
            return rows.Select(x => (long)x["codepart"]).Distinct().OrderBy(x => x).ToArray();
        }

        [Fact]
        public void ProductsOfACategoryOneOrAllWithMinusOne()
        {
            // The storefront lists the products of third-level groups.
            var top = AddCategory("g1 " + _key, -1);
            var sub = AddCategory("g2 " + _key, top);
            var category = AddCategory("g3 " + _key, sub);
            try
            {
                // free holds the products that are not yet in any group, and it must not be empty,
                // or the checks below would prove nothing.
                var free = Products("LoadGridUnSelectedKalaCategory", 0);
                Assert.NotEmpty(free);
                // Product code -1 adds every free product at once. After that the group holds
                // exactly free and the unselected list is empty.
                Assert.Equal("true", Post("AddProductCategory", "codeCategory", category, "codeKala", -1));
                Assert.Equal(free, Products("LoadGridSelectedKalaCategory", category));
                Assert.Empty(Products("LoadGridUnSelectedKalaCategory", 0));
                // The storefront's paged product list for the group returns the same product
                // codes, read through its capitalised "Code" field.
                var listed = _admin.Post("/Home/PagingProductList", "codeGroup", category.ToString(), "pageNo", "1", "filter", "", "minPrice", "0", "maxPrice", "999999999999", "isExist", "false");
                Assert.Equal(free, Json(listed).Select(x => (long)x["Code"]).Distinct().OrderBy(x => x).ToArray());

                // Removing one product puts back exactly that one as unselected. Re-adding it
                // restores the full set.
                Assert.Equal("true", Post("RemoveProductCategory", "codeCategory", category, "codeKala", free[0]));
                Assert.Equal(new[] { free[0] }, Products("LoadGridUnSelectedKalaCategory", 0));
                Assert.Equal("true", Post("AddProductCategory", "codeCategory", category, "codeKala", free[0]));
                Assert.Equal(free, Products("LoadGridSelectedKalaCategory", category));

                // -1 also removes every product from the group, which returns them all to the
                // unselected list.
                Assert.Equal("true", Post("RemoveProductCategory", "codeCategory", category, "codeKala", -1));
                Assert.Empty(Products("LoadGridSelectedKalaCategory", category));
                Assert.Equal(free, Products("LoadGridUnSelectedKalaCategory", 0));
            }
            finally
            {
                // Unasserted cleanup, so a failed step still tries to delete every group it
                // created.
                Post("RemoveProductCategory", "codeCategory", category, "codeKala", -1);
                foreach (var code in new[] { category, sub, top }) Post("DeleteCategory", "code", code);
            }
        }

        /// <summary>
        /// Each row becomes "product/property". An empty property gives "7/", which is how the
        /// pairs are compared below.
        /// </summary>
        private string[] Pairs(string handler, long showcase) => Grid(handler, "Code", "", "code", showcase).Select(x => x["code"] + "/" + x["codepartproperty"]).ToArray();

        [Fact]
        public void ShowcaseAddEditDeleteAndItsProducts()
        {
            // AddVitrineList replies with the new showcase code as a bare JSON number.
            var code = Json(Post("AddVitrineList", "name", "v " + _key, "template", "Template1", "orderView", 50, "url", "/Home/ProductList?id=1", "isActive", false)).Value<long>();
            try
            {
                Assert.Equal(code, (long)Assert.Single(Grid("LoadGridVitrineList", "Code", "Name^" + _key + "^contains"))["code"]);
                Assert.Equal("true", Post("EditVitrineList", "code", code, "name", "v2 " + _key, "template", "Template2", "orderView", 51, "url", "/x", "isActive", false));
                // SetDataVitrineList returns the showcase under "AdminVitrin" and its products
                // under "AdminVitrinDetailsList".
                var showcase = Json(Post("SetDataVitrineList", "code", code))["AdminVitrin"];
                Assert.Equal("Template2/51", showcase["Template"] + "/" + showcase["OrderView"]);
                Assert.Contains("v2 " + _key, _admin.Page("/Admin/ShowAllVitrine"));

                Assert.Equal("true", Post("AddVitrineDetails", "codeVitrine", code, "codeKala", 1, "codePartProperty", 2));
                // An empty property is accepted and stored as its own pair, separate from a pair
                // that has a property.
                Assert.Equal("true", Post("AddVitrineDetails", "codeVitrine", code, "codeKala", 7, "codePartProperty", ""));
                Assert.Equal(new[] { "1/2", "7/" }, Pairs("LoadGridSelectedKalaVitrine", code));
                Assert.Equal(2, Json(Post("SetDataVitrineList", "code", code))["AdminVitrinDetailsList"].Count());
                // Removal needs the exact pair. Only "1/2" goes and "7/" stays.
                Assert.Equal("true", Post("RemoveVitrineDetails", "codeVitrine", code, "codeKala", 1, "codePartProperty", 2));
                Assert.Equal(new[] { "7/" }, Pairs("LoadGridSelectedKalaVitrine", code));

                // -1 adds every remaining product, leaving the unselected grid empty. -1 on
                // removal clears the showcase.
                Assert.Equal("true", Post("AddVitrineDetails", "codeVitrine", code, "codeKala", -1, "codePartProperty", ""));
                Assert.Empty(Pairs("LoadGridUnSelectedKalaVitrine", code));
                Assert.Equal("true", Post("RemoveVitrineDetails", "codeVitrine", code, "codeKala", -1, "codePartProperty", ""));
                Assert.Empty(Pairs("LoadGridSelectedKalaVitrine", code));
            }
            finally
            {
                Assert.Equal("true", Post("DeleteVitrineList", "code", code));
            }
            Assert.Empty(Grid("LoadGridVitrineList", "Code", "Name^" + _key + "^contains"));
        }

        [Fact]
        public void GridFilterContainsLessAndANumberGreater()
        {
            Assert.Equal("true", Post("SaveFaqDefine", "question", "الف " + _key, "answer", "-"));
            Assert.Equal("true", Post("SaveFaqDefine", "question", "ب " + _key + " پرسشی بلندتر از سی و سه حرف", "answer", "-"));
            try
            {
                Assert.Equal(2, Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains").Count);
                // Both "~"-joined clauses must hold. Only the first question starts with one of
                // the two "|" alternatives, so one row remains.
                Assert.Single(Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains~Question^الف|پ^starts-with"));
                // Less: shorter than the 34-letter word, or before it; the long question is neither.
                Assert.Single(Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains~Question^" + new string('a', 34) + "^less"));
            }
            finally
            {
                foreach (var row in Grid("LoadGridFaqList", "Code", "Question^" + _key + "^contains")) Post("DeleteFaqList", "code", row["code"]);
            }
            // Products not in showcase 0: all of them.
            var all = Grid("LoadGridUnSelectedKalaVitrine", "Code", "", "code", 0);
            // The expected count is taken from the unfiltered list, which checks that "greater" is
            // a strict numeric comparison on price.
            var over = Grid("LoadGridUnSelectedKalaVitrine", "Code", "KalaPrice^2000000^greater", "code", 0);
            Assert.NotEmpty(over);
            Assert.Equal(all.Count(x => (long)x["kalaprice"] > 2000000), over.Count);
            Assert.All(over, x => Assert.True((long)x["kalaprice"] > 2000000));
        }

        [Fact]
        public void SaveVitrineWithASlideANewBannerAndAnExistingShowcase()
        {
            // Snapshots of both tables. SaveVitrine rewrites them wholesale, and the finally block
            // restores them from these lists.
            var banners = Db<BannerModel>("select * from Sh_Banner");
            var showcases = Db<AdminVitrinModel>("select * from Sh_Vitrin");
            var showcase = showcases.First();
            try
            {
                // The vitrineList[1] entry carries only an existing showcase code in
                // BannerImageString, with no Url or Alt. Banners get one form as a data URI and
                // the other as bare base64.
                Assert.Equal("true", Post("SaveVitrine",
                    "slideShow[0].Url", "/Home/ProductList?id=7", "slideShow[0].Alt", "slide " + _key, "slideShow[0].BannerImageString", DataPng,
                    "vitrineList[0].Url", "/Home/ProductList?id=8", "vitrineList[0].Alt", "banner " + _key, "vitrineList[0].BannerImageString", Png,
                    "vitrineList[1].BannerImageString", showcase.Code));
                // Comparing against the whole table shows that the save replaced every old banner.
                // Each list numbers its items from 1.
                var saved = Db<BannerModel>("select * from Sh_Banner order by IsSlideShow desc");
                Assert.Equal(new[] { "slide " + _key + "/1/True", "banner " + _key + "/1/False" }, saved.Select(x => x.Alt + "/" + x.OrderView + "/" + x.IsSlideShow));
                // After the sort puts the slide first, saved[1] is the banner. Its stored bytes
                // are the decoded payload, without any data-URI prefix.
                Assert.Equal(Convert.FromBase64String(Png), saved[1].BannerImage);
                // Only the listed showcase stays active, and it takes OrderView 2 because it is
                // the second entry in vitrineList.
                var active = Assert.Single(Db<AdminVitrinModel>("select * from Sh_Vitrin where IsActive=1"));
                Assert.Equal(showcase.Code + "/2", active.Code + "/" + active.OrderView);

                var layout = _admin.Page("/Admin/Layouting");
                // InRange from 0 requires the banner to be present and to come before the
                // showcase, both in the layout page and on the home page.
                Assert.InRange(layout.IndexOf("banner " + _key), 0, layout.IndexOf(showcase.Name));
                var home = _admin.Page("/");
                Assert.Contains("slide " + _key, home);
                Assert.InRange(home.IndexOf("banner " + _key), 0, home.IndexOf(showcase.Name));
            }
            finally
            {
                // The home page as it was.
                Sql("delete from Sh_Banner");
                // Re-inserts each old banner through its model's property values. Showcases are
                // restored in place by Code.
                foreach (var x in banners) Sql("insert into Sh_Banner(BannerImage,Url,Alt,OrderView,IsSlideShow) values(@BannerImage,@Url,@Alt,@OrderView,@IsSlideShow)", x);
                foreach (var x in showcases) Sql("update Sh_Vitrin set OrderView=@OrderView, IsActive=@IsActive where Code=@Code", x);
            }
        }

        [Fact]
        public async Task SavePictureWritesUnderAppAttachments()
        {
            // The reply is the stored file's name as a JSON string: a Guid followed by ".jpg".
            var name = Json(Post("SavePicture", "base64", DataPng)).Value<string>();
            Assert.Matches("^[0-9a-f-]{36}\\.jpg$", name);
            var response = _admin.Get("/App_Attachments/" + name);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The served file holds the decoded payload bytes unchanged, even though it is named
            // ".jpg".
            Assert.Equal(Convert.FromBase64String(Png), await response.Content.ReadAsByteArrayAsync());
        }
    }
}
