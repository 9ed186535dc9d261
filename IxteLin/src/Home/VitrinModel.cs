/*
 * One showcase as listed on the home page, carrying its banner image bytes, name, order, link,
 * template and ShowCount as an int.
 */
namespace IxteLin.Models.Home
{
    public class VitrinModel
    {
        public long BannerCode { get; set; }
        public byte[] BannerImage { get; set; }
        public long VitrinCode { get; set; }
        public string VitrinName { get; set; }
        public int ShowCount { get; set; }
        public long VitrinOrder { get; set; }
        public string VitrinUrl { get; set; }
        public string Template { get; set; }

    }
}
