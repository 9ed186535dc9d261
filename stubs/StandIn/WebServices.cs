// Stand-in for the two remote web services that AppTools.ExecuteWebApi calls: ValtelixApi (the vendor's
// shop registry, site users, SMS) at POST /api/<Name> and ValtelixWeb (the shop's accounting service;
// header secretKey required) at POST /web/<Name>, on http://127.0.0.1:5080/ (env WEB_PORT). Answers come
// from the request and the SQLite database (stubs/Database/*.sql); a refusal is an HTTP status with a
// Persian text. SMS are appended to sms.log beside the database (env SMS_LOG). Not the project's code.
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

public static class WebServices
{
    static string _cs, _smsLog;
    static readonly object Gate = new();
    static readonly PersianCalendar Pc = new();
    static readonly JsonSerializerOptions In = new() { PropertyNameCaseInsensitive = true, IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] Api = { "GetEShopList", "GetWebUserInfo", "AddWebUser", "EditWebUser", "SmsSender", "UpdateEShop" };
    static readonly string[] Web = { "GetEShopSetting", "IsEShopAdmin", "SendSmsNonCloud", "GetCustomerList", "InsertCustomer", "GetProductPrices", "InsertFactor" };
    sealed class Fail(int status, string message) : Exception(message) { public readonly int Status = status; }

    public static void Start(string dbPath)
    {
        _cs = new SqliteConnectionStringBuilder { DataSource = dbPath, DefaultTimeout = 30 }.ToString();
        _smsLog = Environment.GetEnvironmentVariable("SMS_LOG") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath)), "sms.log");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Environment.GetEnvironmentVariable("WEB_PORT") ?? "5080"}/");
        listener.Start();
        new Thread(() => { while (true) { var ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(ctx)); } }) { IsBackground = true }.Start();
    }

    static void Serve(HttpListenerContext ctx)
    {
        int status = 200; string text;
        try
        {
            var p = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            var name = p.Length != 2 ? null : (p[0].ToLowerInvariant() == "api" ? Api : p[0].ToLowerInvariant() == "web" ? Web : null)
                ?.FirstOrDefault(n => n.Equals(p[1], StringComparison.OrdinalIgnoreCase)) ?? throw new Fail(404, "سرویس یافت نشد");
            if (ctx.Request.HttpMethod != "POST") throw new Fail(405, "فقط درخواست POST پذیرفته می‌شود");
            if (Web.Contains(name) && string.IsNullOrEmpty(ctx.Request.Headers["secretKey"])) throw new Fail(401, "کلید دسترسی ارسال نشده است");
            var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var m = typeof(WebServices).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            var arg = string.IsNullOrWhiteSpace(body) || body.Trim() == "null" ? null : JsonSerializer.Deserialize(body, m.GetParameters()[0].ParameterType, In);
            arg ??= Activator.CreateInstance(m.GetParameters()[0].ParameterType);
            lock (Gate)
            {
                using var c = new SqliteConnection(_cs);
                c.Open();
                try { text = JsonSerializer.Serialize(m.Invoke(null, new[] { arg, c }), Out); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }
        catch (Exception e)
        {
            (status, text) = e is Fail f ? (f.Status, f.Message) : e is JsonException ? (400, "درخواست نامعتبر است") : (500, "خطای سرور: " + e.Message);
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = (status == 200 ? "application/json" : "text/plain") + "; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch (Exception) { /* the caller went away */ }
    }

    // ---- helpers ----
    static SqliteCommand Cmd(SqliteConnection c, string sql, object[] ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < ps.Length; i++) cmd.Parameters.AddWithValue("@p" + i, ps[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Rows as name-to-value maps (parameters @p0, @p1, ...); text comes back with Persian ی and ک.</summary>
    static List<Dictionary<string, object>> Rows(SqliteConnection c, string sql, params object[] ps)
    {
        using var r = Cmd(c, sql, ps).ExecuteReader();
        var list = new List<Dictionary<string, object>>();
        while (r.Read())
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i) is string s && r.GetName(i) != "PassWord" ? Fa(s) : r.GetValue(i);
            list.Add(row);
        }
        return list;
    }

    static long Insert(SqliteConnection c, string table, string cols, params object[] ps)
    {
        Exec(c, $"insert into {table} ({cols}) values ({string.Join(", ", ps.Select((_, i) => "@p" + i))})", ps);
        return Long(Scalar(c, "select last_insert_rowid()"));
    }

    static object Scalar(SqliteConnection c, string sql, params object[] ps) { var v = Cmd(c, sql, ps).ExecuteScalar(); return v is DBNull ? null : v; }
    static int Exec(SqliteConnection c, string sql, params object[] ps) => Cmd(c, sql, ps).ExecuteNonQuery();
    static long Long(object v) => v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    static decimal Dec(object v) => v == null ? 0 : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    static bool Bool(object v) => v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Long(v) != 0;
    static string Ar(string s) => s?.Replace('ی', 'ي').Replace('ک', 'ك');
    static string Fa(string s) => s?.Replace('ي', 'ی').Replace('ك', 'ک');
    static bool Empty(string s) => string.IsNullOrWhiteSpace(s);
    static string Coded(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))); // as Text.CodeStringDotNet
    static string Solar(DateTime d) => $"{Pc.GetYear(d):0000}/{Pc.GetMonth(d):00}/{Pc.GetDayOfMonth(d):00}";
    static Dictionary<string, object> Map(params (string k, object v)[] kv) => kv.ToDictionary(x => x.k, x => x.v);

    static DateTime? FromSolar(string s)
    {
        var p = (s ?? "").Split('/');
        try { return p.Length == 3 ? Pc.ToDateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), 0, 0, 0, 0) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>The fiscal year (HS_SalMali.Code) of a day, found as the site's GetCurrentYear finds it.</summary>
    static long FiscalYear(SqliteConnection c, DateTime day) =>
        Long(Scalar(c, "select Code from HS_SalMali where @p0 between Start_DateM and End_DateM order by Code limit 1", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
             ?? Scalar(c, "select max(Code) from HS_SalMali"));

    static void Sms(string mobile, string text)
    {
        if (Empty(mobile)) throw new Fail(400, "شماره تلفن همراه گیرنده وارد نشده است");
        File.AppendAllText(_smsLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{mobile}\t{(text ?? "").Replace("\r\n", " | ").Replace("\n", " | ")}\n");
    }

    // ---- request bodies: one flat shape for the flat ones ----
    public sealed class Req
    {
        public string MobileNo, LockSerial, PassWord, WebUser, Application, TemplateName, MobileNum, Message, SecretKey, ShopType, UserName,
            Filter, Sort, Search, Date, FullName, TelNo, CodeShahr, PassNo, Email, SavePlace, Address, BirthDate,
            Name, FamilyName, NationalCode, PostalCode, Tel, Summery;
        public string[] Parameter; public byte[] Logo;
        public long UserCode, CustomerGroupCode; public long? CityCode, TafsilGroupCode;
    }
    public sealed class Header
    {
        public long? FactorNumber; public long DocumentTypeCode = -1, CustomerCode = -1, StoreCode = -1, WebUserCode;
        public string ProductDeliveryAddress, Summery, FactorDatePersian, CustomerDesc, FactorTime, EtcTel;
    }
    public sealed class Article { public long? ProductCode, UnitCode; public string ProductId, Summery; public decimal? Amount, SumPrice, Discount, Tax, Toll; }
    public sealed class FactorReq { public Header Header; public List<Article> Artikles; }

    // ---- ValtelixApi ----
    static object GetEShopList(Req q, SqliteConnection c) =>
        Rows(c, "select Id_Sanad, Th_FullName, LockSerial, NickName, LogoImage, FinishDate, ShopType from EShop order by Id_Sanad");

    /// <summary>The shop's user with that mobile; PassWord, when sent, must match as typed or coded. No user: UserCode 0.</summary>
    static object GetWebUserInfo(Req q, SqliteConnection c)
    {
        var u = Rows(c, "select u.*, ci.OstanCode AS ProvinceCode from WebUser u left join Cities ci on ci.ShahrCode = u.CodeShahr where u.MobileNo = @p0 and u.LockSerial = @p1",
            q.MobileNo ?? "", q.LockSerial ?? "").FirstOrDefault();
        var stored = u?["PassWord"] as string ?? "";
        if (u == null || q.PassWord != null && q.PassWord != stored && !q.PassWord.Equals(Coded(stored), StringComparison.OrdinalIgnoreCase))
            return Map(("UserCode", 0L));
        u["ProvinceCode"] = u["ProvinceCode"]?.ToString();
        u["CodeShahr"] = u["CodeShahr"]?.ToString();
        return u;
    }

    static object AddWebUser(Req q, SqliteConnection c)
    {
        if (Empty(q.MobileNo) || Empty(q.PassWord)) throw new Fail(400, "شماره تلفن همراه یا کلمه عبور وارد نشده است");
        if (Long(Scalar(c, "select count(*) from EShop where LockSerial = @p0", q.LockSerial)) == 0) throw new Fail(404, "فروشگاه یافت نشد");
        if (Long(Scalar(c, "select count(*) from WebUser where MobileNo = @p0 and LockSerial = @p1", q.MobileNo, q.LockSerial)) > 0)
            throw new Fail(409, "این شماره تلفن همراه قبلا ثبت شده است");
        return Insert(c, "WebUser", "LockSerial, UserName, PassWord, MobileNo, Reg_Date, Application",
            q.LockSerial, Ar(q.WebUser ?? q.MobileNo), q.PassWord, q.MobileNo, Solar(DateTime.Now), q.Application).ToString();
    }

    static object EditWebUser(Req q, SqliteConnection c)
    {
        if (Exec(c, @"update WebUser set FullName = @p1, TelNo = @p2, CodeShahr = @p3, PassNo = @p4, Email = @p5, SavePlace = @p6, Address = @p7,
                             BirthDate = @p8, PassWord = coalesce(@p9, PassWord) where UserCode = @p0", q.UserCode, Ar(q.FullName), q.TelNo, q.CodeShahr,
                q.PassNo, q.Email, Ar(q.SavePlace), Ar(q.Address), q.BirthDate, Empty(q.PassWord) ? null : q.PassWord) == 0)
            throw new Fail(404, "کاربر یافت نشد");
        return true;
    }

    static object SmsSender(Req q, SqliteConnection c)
    {
        Sms(q.MobileNo, $"template={q.TemplateName} parameters={string.Join(",", q.Parameter ?? Array.Empty<string>())}");
        return true;
    }

    /// <summary>secretKey is the shop's NickName.</summary>
    static object UpdateEShop(Req q, SqliteConnection c)
    {
        if (Exec(c, "update EShop set LogoImage = @p1, ShopType = @p2 where NickName = @p0", q.SecretKey ?? "", q.Logo, Ar(q.ShopType)) == 0)
            throw new Fail(404, "فروشگاه یافت نشد");
        return true;
    }

    // ---- ValtelixWeb ----
    static object GetEShopSetting(Req q, SqliteConnection c)
    {
        var s = Rows(c, "select * from EShopSetting order by Code limit 1").FirstOrDefault() ?? throw new Fail(404, "تنظیمات فروشگاه تعریف نشده است");
        return Map(("Name", s["Name"]), ("IsActive", Bool(Scalar(c, "select IsActiveWebsite from sh_Setting order by Code limit 1"))),
            ("DocumentType", Long(s["DocumentType"])), ("IsNewCorrespondent", Bool(s["IsNewCorrespondent"])), ("DefaultCustomer", Long(s["DefaultCustomer"])),
            ("DefaultCustomerGroup", Long(s["DefaultCustomerGroup"])), ("DefaultDetailAccountGroup", Long(s["DefaultDetailAccountGroup"])));
    }

    /// <summary>PassWord arrives coded; the user may be stored with the typed or the coded password.</summary>
    static object IsEShopAdmin(Req q, SqliteConnection c) =>
        !Empty(q.UserName) && !Empty(q.PassWord) &&
        Rows(c, "select PassWord, EncryptedPass from AccUsers where lower(UserName) = lower(@p0) and IsActiveUser = 1 and IsShopAdmin = 1", q.UserName.Trim())
            .Any(u => q.PassWord.Equals(Bool(u["EncryptedPass"]) ? (string)u["PassWord"] : Coded((string)u["PassWord"]), StringComparison.OrdinalIgnoreCase));

    static object SendSmsNonCloud(Req q, SqliteConnection c)
    {
        Sms(q.MobileNum, q.Message);
        return Map(("Data", true));
    }

    /// <summary>Filter is the caller's SQL WHERE text and Sort its column, used as the service takes them.</summary>
    static object GetCustomerList(Req q, SqliteConnection c)
    {
        var rows = Rows(c, @"select * from (select c.*, trim(c.Name || ' ' || ifnull(c.FamilyName, '')) AS TafsilName, ci.Shahr AS CityName,
                                    ci.Ostan AS ProvinceName from Customer c left join Cities ci on ci.ShahrCode = c.CityCode) t "
                           + Ar(q.Filter) + (Empty(q.Sort) ? "" : " order by " + q.Sort));
        foreach (var r in rows)
        {
            r["IsCustomer"] = Bool(r["IsCustomer"]);
            r["IsRealCustomer"] = Bool(r["IsRealCustomer"]);
            r["TotalRowCount"] = (long)rows.Count;
        }
        return rows;
    }

    static object InsertCustomer(Req q, SqliteConnection c)
    {
        var errors = new List<string>();
        if (Empty(q.Name) || q.Name.Trim() == "-") errors.Add("نام مشتری وارد نشده است");
        if (q.CustomerGroupCode <= 0) errors.Add("گروه مشتری مشخص نشده است");
        if (!Empty(q.MobileNo) && Long(Scalar(c, "select count(*) from Customer where MobileNo = @p0", q.MobileNo)) > 0)
            errors.Add("مشتری دیگری با این شماره تلفن همراه ثبت شده است");
        if (errors.Count > 0) return Map(("Result", false), ("ErrorMessage", errors), ("ReturnValue", null));
        var code = Insert(c, "Customer", "Name, FamilyName, NationalCode, MobileNo, Tel, Email, Address, PostalCode, BirthDate, CityCode, ProvinceCode, CustomerGroupCode, TafsilGroupCode, Summery",
            Ar(q.Name.Trim()), Ar(q.FamilyName), q.NationalCode, q.MobileNo, q.Tel, q.Email, Ar(q.Address), q.PostalCode, q.BirthDate,
            q.CityCode, Scalar(c, "select OstanCode from Cities where ShahrCode = @p0", q.CityCode), q.CustomerGroupCode, q.TafsilGroupCode, Ar(q.Summery));
        Exec(c, "update Customer set TafsilId = Code, TafsilCode = Code where Code = @p0", code);
        return Map(("Result", true), ("ErrorMessage", new List<string>()), ("ReturnValue", code));
    }

    /// <summary>Each product's list price, with the VAT rates (tax type 17) of the fiscal year of Date for a taxed product.</summary>
    static object GetProductPrices(Req q, SqliteConnection c)
    {
        var rate = Rows(c, "select Avarez, Maliyat from AvarezMaliyatRate where SalMali = @p0 and TaxTypeCode = 17",
            FiscalYear(c, FromSolar(q.Date) ?? DateTime.Now)).FirstOrDefault();
        return Rows(c, @"select k.Code, k.Name, k.Shenaseh, k.KalaPrice, k.TaxType, k.CodeUnit, u.Name AS UnitName from kala k
                           left join Units u on u.Code = k.CodeUnit where k.Name like @p0 or k.Shenaseh like @p0 order by k.Code", "%" + Ar(q.Search) + "%")
            .Select(k =>
            {
                bool taxed = Long(k["TaxType"]) > 1;
                return Map(("Code", Long(k["Code"])), ("Id", k["Shenaseh"]), ("Name", k["Name"]), ("SalePrice", Dec(k["KalaPrice"])),
                    ("TaxTypeCode", Long(k["TaxType"])), ("UnitCode", Long(k["CodeUnit"])), ("UnitName", k["UnitName"]),
                    ("Tax", taxed ? Dec(rate?["Maliyat"]) : 0m), ("Toll", taxed ? Dec(rate?["Avarez"]) : 0m), ("TaxInPrice", false),
                    ("Discount", 0m), ("DiscountType", 1), ("CanSale", true), ("CanReturn", true));
            }).ToList();
    }

    /// <summary>Writes the invoice and its lines and takes the amounts off the store's stock (403 naming the product when short).
    /// ProductId is a product's Shenaseh (the stock of all its combinations) or a combination's.</summary>
    static object InsertFactor(FactorReq q, SqliteConnection c)
    {
        var h = q.Header ?? throw new Fail(400, "سربرگ فاکتور ارسال نشده است");
        if (q.Artikles == null || q.Artikles.Count == 0) throw new Fail(400, "فاکتور بدون کالا قابل ثبت نیست");
        Exec(c, "BEGIN IMMEDIATE");
        try { var r = WriteFactor(q.Artikles, h, c); Exec(c, "COMMIT"); return r; }
        catch (Exception) { Exec(c, "ROLLBACK"); throw; }
    }

    static object WriteFactor(List<Article> arts, Header h, SqliteConnection c)
    {
        if (Long(Scalar(c, "select count(*) from Customer where Code = @p0", h.CustomerCode)) == 0) throw new Fail(400, "مشتری فاکتور یافت نشد");
        long store = h.StoreCode > 0 ? h.StoreCode : Long(Scalar(c, "select Code from anbar where AnbarType = 2 order by Code limit 1"));
        var lines = new List<(Article a, long kala, long? part, string name, long unit, decimal sum)>();
        foreach (var a in arts)
        {
            const string cols = "select k.Code, k.Name, k.CodeUnit, coalesce(p.KalaPrice, k.KalaPrice) AS Price, p.Code AS Part from kala k ";
            var k = Rows(c, cols + "join An_PartProperty p on p.CodeKala = k.Code where p.Shenaseh = @p0", a.ProductId ?? "").FirstOrDefault()
                 ?? Rows(c, cols + "left join An_PartProperty p on 1 = 0 where k.Shenaseh = @p0 or (@p0 = '' and k.Code = @p1)", a.ProductId ?? "", a.ProductCode).FirstOrDefault()
                 ?? throw new Fail(400, $"کالایی با شناسه {a.ProductId} یافت نشد");
            var name = (string)k["Name"];
            if (a.Amount is not > 0) throw new Fail(400, $"مقدار کالای «{name}» نادرست است");
            if (a.UnitCode > 0 && a.UnitCode != Long(k["CodeUnit"])) throw new Fail(400, $"واحد کالای «{name}» نادرست است");
            lines.Add((a, Long(k["Code"]), k["Part"] == null ? null : Long(k["Part"]), name, Long(k["CodeUnit"]), a.SumPrice ?? Dec(k["Price"]) * a.Amount.Value));
        }
        const string stock = "from An_Mojodi where CodeAnbar = @p0 and CodeKala = @p1 and (@p2 is null or CodePartProperty = @p2)";
        foreach (var g in lines.GroupBy(l => (l.kala, l.part)))
        {
            decimal need = g.Sum(l => l.a.Amount.Value), have = Dec(Scalar(c, "select sum(Mojodi) " + stock, store, g.Key.kala, g.Key.part));
            if (need > have) throw new Fail(403, $"موجودی کالای «{g.First().name}» کافی نیست (موجودی: {have:0.##}، درخواست: {need:0.##})");
            foreach (var r in Rows(c, "select Code, Mojodi " + stock + " and Mojodi > 0 order by Code", store, g.Key.kala, g.Key.part))
            {
                var take = Math.Min(need, Dec(r["Mojodi"]));
                Exec(c, "update An_Mojodi set Mojodi = Mojodi - @p1 where Code = @p0", r["Code"], take);
                if ((need -= take) <= 0) break;
            }
        }
        var date = FromSolar(h.FactorDatePersian) != null ? h.FactorDatePersian : Solar(DateTime.Now);
        var year = FiscalYear(c, FromSolar(date).Value);
        var number = h.FactorNumber > 0 ? h.FactorNumber.Value : Long(Scalar(c, "select ifnull(max(FC_Number), 0) + 1 from Full_Factor_RizFactor where SalMali = @p0", year));
        long R(decimal? v) => (long)Math.Round(v ?? 0);
        long sum = lines.Sum(l => R(l.sum)), disc = lines.Sum(l => R(l.a.Discount)), tax = lines.Sum(l => R(l.a.Tax)), toll = lines.Sum(l => R(l.a.Toll));
        long net = sum - disc + tax + toll;
        var code = Insert(c, "Full_Factor_RizFactor", "FC_Number, SalMali, FC_DateF, FC_Time, DocumentType, CodeCustomer, CustomerDesc, CodeAnbar, WebUserCode, "
                + "EtcTel, Address, Tozihat, SumPrice, SumDiscount, SumTax, SumToll, KhalesSanad, RegDate",
            number, year, date, h.FactorTime ?? DateTime.Now.ToString("HH:mm:ss"), h.DocumentTypeCode, h.CustomerCode, Ar(h.CustomerDesc), store,
            h.WebUserCode > 0 ? h.WebUserCode : null, h.EtcTel, Ar(h.ProductDeliveryAddress), Ar(h.Summery), sum, disc, tax, toll, net,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        foreach (var l in lines)
            Insert(c, "RizFactor", "FC_Code, CodeKala, CodePartProperty, CodeUnit, Amount, SumPrice, Discount, Tax, Toll, Tozihat",
                code, l.kala, l.part, l.unit, l.a.Amount.Value, R(l.sum), R(l.a.Discount), R(l.a.Tax), R(l.a.Toll), Ar(l.a.Summery));
        return Map(("Code", code), ("FactorNumber", number), ("CurrentYear", year), ("Message", $"فاکتور شماره {number} ثبت شد"),
            ("PrintAfterSave", false), ("FactorPrice", (decimal)net), ("PaidPrice", 0m), ("DefaultReportId", ""));
    }
}
