using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using IxteLin.Controllers;
using IxteLin.Dal;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;
using IxteLin.Utils;
using Utils;

namespace IxteLin
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            var nickName = ConfigManager.NickName;
            StaticManager.WebsiteSetting[nickName] = DataAccess.GetTempDataSet<SettingModel>(DataModule.GetConnection(), "select * from sh_Setting").FirstOrDefault();
            AdminController.ReloadMenuProductList();
            StaticManager.ShoppingCartList[nickName] = new List<ShoppingCartModel>();
            foreach (var city in DataAccess.GetTempDataSet<CitiesModel>(DataModule.GetConnection(), "select ShahrCode,Shahr,OstanCode,Ostan from Cities order by Ostan,Shahr"))
            {
                StaticManager.Provinces[city.OstanCode.ToString()] = city.Ostan;
                StaticManager.Cities[city.OstanCode + "_" + city.ShahrCode] = city.Shahr;
            }
        }
    }
}
