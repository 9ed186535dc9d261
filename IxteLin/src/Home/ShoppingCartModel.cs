/*
 * One line of a shopping cart, kept in StaticManager.ShoppingCartList: the product, its count and
 * display prices, and the owner (UserMobile once signed in, else the SessionId).
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ShoppingCartModel
    {
        public long Id { get; set; }
        public int Count { get; set; }
        public long DisplayOldPrice { get; set; }
        public long DisplayNewPrice { get; set; }
        public long TaxType { get; set; }
        public string NameKala { get; set; }
        public string PicThumb { get; set; }
        public string Shenaseh { get; set; }
        public string ShenasehKala { get; set; }
        public string UnitName { get; set; }
        public long CodeUnit { get; set; }
        public string CodePartProperty { get; set; }
        public List<PropertyModel> Property { get; set; } = new List<PropertyModel>();
        public string UserMobile { get; set; }
        public string SessionId { get; set; }
    }
}
