/*
 * Profile page data: the web user, their Factor rows, listed parts, and the Maliyat and Avarez to
 * pass to the parts' display price methods.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ViewProfileModel
    {
        public WebUserModel WebUser { get; set; }
        public List<FactorModel> Factor { get; set; }
        public List<KalaPartModel> KalaPart { get; set; }
        public decimal Maliyat { get; set; }
        public decimal Avarez { get; set; }
    }
}
