/*
 * A banner with image bytes, the same image as a string, a link, alt text, display order and a
 * slide-show flag.
 */
namespace IxteLin.Models.Home
{
    public class BannerModel
    {
        public long Code { get; set; }
        public byte[] BannerImage { get; set; }
        public string BannerImageString { get; set; }
        public string Url { get; set; }
        public string Alt { get; set; }
        public long OrderView { get; set; }
        public bool IsSlideShow { get; set; }
    }
}
