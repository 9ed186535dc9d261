/*
 * Pairs a CodeKala with one picture's bytes, and a product may have several such rows.
 */
namespace IxteLin.Models.Home
{
    public class KalaPictureModel
    {
        public long CodeKala { get; set; }
        public byte[] Picture { get; set; }
    }
}
