/*
 * One favourite entry pairing a web user code with a CodeKala and a CodePart.
 */
namespace IxteLin.Models.Home
{
    public class FavoriteModel
    {
        public long Code { get; set; }
        public long CodeKala { get; set; }
        public long CodePart { get; set; }
        public long WebUserCode { get; set; }
    }
}
