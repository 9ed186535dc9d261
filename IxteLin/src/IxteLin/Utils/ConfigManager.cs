using System.Configuration;

namespace IxteLin.Utils
{
    public static class ConfigManager
    {
        public static string LockSerial => ConfigurationManager.AppSettings["LockSerial"];

        public static string NickName => ConfigurationManager.AppSettings["NickName"];

        public static bool IsCloud => global::Utils.Text.ToBool(ConfigurationManager.AppSettings["IsCloud"], false);

        public static string ValtelixApiAddress => ConfigurationManager.AppSettings["ValtelixApiAddress"];

        public static string ValtelixWebAddress => ConfigurationManager.AppSettings["ValtelixWebAddress"];
    }
}
