using System;
using System.Web;

namespace IxteLin.Utils
{
    public static class CookieManager
    {
        public static string User { get => Get(nameof(User)); set => Set(nameof(User), value); }

        public static string Pass { get => Get(nameof(Pass)); set => Set(nameof(Pass), value); }

        private static string Get(string name) => HttpContext.Current.Request.Cookies[name]?.Value;

        private static void Set(string name, string value)
        {
            HttpContext.Current.Response.Cookies.Add(new HttpCookie(name, value) { HttpOnly = true, Expires = DateTime.Now.AddDays(30) });
        }

        public static void Remove(string name)
        {
            HttpContext.Current.Response.Cookies.Add(new HttpCookie(name, "") { Expires = DateTime.Now.AddDays(-1) });
        }
    }
}
