namespace IxteLin.Utils.ApiManager
{
    public static class ValtelixApi
    {
        public static string GetEShopList => ConfigManager.ValtelixApiAddress + "GetEShopList";
        public static string GetWebUserInfo => ConfigManager.ValtelixApiAddress + "GetWebUserInfo";
        public static string AddWebUser => ConfigManager.ValtelixApiAddress + "AddWebUser";
        public static string EditWebUser => ConfigManager.ValtelixApiAddress + "EditWebUser";
        public static string SmsSender => ConfigManager.ValtelixApiAddress + "SmsSender";
        public static string UpdateEShop => ConfigManager.ValtelixApiAddress + "UpdateEShop";
    }

    public static class ValtelixWeb
    {
        public static string GetEShopSetting => ConfigManager.ValtelixWebAddress + "GetEShopSetting";
        public static string IsEShopAdmin => ConfigManager.ValtelixWebAddress + "IsEShopAdmin";
        public static string SendSmsNonCloud => ConfigManager.ValtelixWebAddress + "SendSmsNonCloud";
        public static string GetCustomerList => ConfigManager.ValtelixWebAddress + "GetCustomerList";
        public static string InsertCustomer => ConfigManager.ValtelixWebAddress + "InsertCustomer";
        public static string GetProductPrices => ConfigManager.ValtelixWebAddress + "GetProductPrices";
        public static string InsertFactor => ConfigManager.ValtelixWebAddress + "InsertFactor";
    }
}
