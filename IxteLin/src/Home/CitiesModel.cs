/*
 * One row pairing ShahrCode and Shahr with Ostan and OstanCode.
 */
namespace IxteLin.Models.Home
{
    public class CitiesModel
    {
        public long ShahrCode { get; set; }
        public string Shahr { get; set; }
        public string Ostan { get; set; }
        public long OstanCode { get; set; }
    }
}
