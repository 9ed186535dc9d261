using System.Web;
using IxteLin.Models.Home;

namespace IxteLin.Utils
{
    public static class SessionManager
    {
        private static object Get(string key) => HttpContext.Current.Session[key];

        private static void Set(string key, object value) => HttpContext.Current.Session[key] = value;

        public static WebUserModel LoginInfo { get => (WebUserModel)Get(nameof(LoginInfo)); set => Set(nameof(LoginInfo), value); }

        public static string TempAuthCode { get => (string)Get(nameof(TempAuthCode)); set => Set(nameof(TempAuthCode), value); }

        public static int TempAuthTries { get => Get(nameof(TempAuthTries)) as int? ?? 0; set => Set(nameof(TempAuthTries), value); }

        public static string TempMobile { get => (string)Get(nameof(TempMobile)); set => Set(nameof(TempMobile), value); }

        public static string TempPassword { get => (string)Get(nameof(TempPassword)); set => Set(nameof(TempPassword), value); }

        public static string SessionId { get => (string)Get(nameof(SessionId)) ?? HttpContext.Current.Session.SessionID; set => Set(nameof(SessionId), value); }

        public static bool IsLoginAdmin { get => Get(nameof(IsLoginAdmin)) as bool? ?? false; set => Set(nameof(IsLoginAdmin), value); }

        public static void Remove(string key)
        {
            HttpContext.Current.Session.Remove(key);
        }
    }
}
