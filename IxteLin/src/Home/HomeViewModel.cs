/*
 * Home page data: slide show banners, showcases with their detail rows, and the Maliyat and Avarez
 * values that VitrinDetailModel's display price methods take.
 */
using System.Collections.Generic;
using IxteLin.Models.Admin;

namespace IxteLin.Models.Home
{
    public class HomeViewModel
    {
        public List<BannerModel> SlideShowList { get; set; }
        public List<VitrinModel> VitrinList { get; set; }
        public List<VitrinDetailModel> VitrinDetailList { get; set; }
        public decimal Maliyat { get; set; }
        public decimal Avarez { get; set; }
    }
}
