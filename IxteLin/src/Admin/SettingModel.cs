/*
 * Site-wide settings: an active switch, a name, three colours as strings, logo bytes, contact and
 * social fields, privacy and about-us texts, and the shop type string.
 */
namespace IxteLin.Models.Admin
{
    public class SettingModel
    {
        public bool IsActiveWebsite { get; set; }
        public string WebsiteName { get; set; }
        /// <summary>
        /// Colours are held as free strings, and nothing here checks their format.
        /// </summary>
        public string WebsiteColor { get; set; }
        public string WebsiteForColor { get; set; }
        public string WebsitePriceColor { get; set; }
        public byte[] WebsiteLogo { get; set; }
        public string WebsiteTel { get; set; }
        public string WebsiteDescription { get; set; }
        public string WebsiteEmail { get; set; }
        public string WebsiteAddress { get; set; }
        public string WebsiteTelegram { get; set; }
        public string WebsiteWhatsApp { get; set; }
        public string WebsiteInstagram { get; set; }
        public string WebsiteTwitter { get; set; }
        public string WebsitePrivacyContext { get; set; }
        public string WebsiteAboutUsTopContext { get; set; }
        public string WebsiteAboutUsBottomContext { get; set; }
        public string WebsiteShopType { get; set; }
    }
}
