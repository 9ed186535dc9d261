/*
 * A breadcrumb entry, with ParentCode linking it to the entry above it.
 */
namespace IxteLin.Models.Home
{
    public class BreadCrumbModel
    {
        public long Code { get; set; }
        public long ParentCode { get; set; }
        public string Name { get; set; }
    }
}
