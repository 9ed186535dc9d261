/*
 * A part group with a nullable ParentCode, so a group may have no parent, and picture bytes.
 */
namespace IxteLin.Models.Home
{
    public class PartGroupModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        public long? ParentCode { get; set; }
        public string ParentName { get; set; }
        public byte[] Picture { get; set; }
    }
}
