using System;
using System.Collections.Generic;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;

namespace IxteLin.Utils
{
    public static class StaticManager
    {
        private static string _sessionId;

        public static Dictionary<string, string> Provinces { get; } = new Dictionary<string, string>();

        public static Dictionary<string, string> Cities { get; } = new Dictionary<string, string>();

        public static Dictionary<string, List<ShoppingCartModel>> ShoppingCartList { get; } = new Dictionary<string, List<ShoppingCartModel>>();

        public static Dictionary<string, SettingModel> WebsiteSetting { get; } = new Dictionary<string, SettingModel>();

        public static Dictionary<string, List<PartGroupModel>> MenuGroupList { get; } = new Dictionary<string, List<PartGroupModel>>();

        public static string GetSessionId()
        {
            return _sessionId ?? (_sessionId = Guid.NewGuid().ToString("N"));
        }

        public static void ClearSessionId()
        {
            _sessionId = null;
        }
    }
}
