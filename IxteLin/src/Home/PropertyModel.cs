/*
 * One property value of a product (size, colour, ...), with its number (01..05), name and colour.
 */
namespace IxteLin.Models.Home
{
    public class PropertyModel
    {
        public string PropertyNumber { get; set; }
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
        public string PropertyColor { get; set; }
    }
}
