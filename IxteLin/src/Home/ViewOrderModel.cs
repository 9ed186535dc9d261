/*
 * Order page data: the web user and their shopping cart entries.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ViewOrderModel
    {
        public WebUserModel WebUser { get; set; }
        public List<ShoppingCartModel> AddShopingCart { get; set; }
    }
}
