/*
 * Holds a single picture as a byte array.
 */
namespace IxteLin.Models.Admin
{
    public class PictureModel
    {
        public byte[] Picture { get; set; }
    }
}
