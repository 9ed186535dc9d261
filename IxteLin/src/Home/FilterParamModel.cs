/*
 * A list request to the accounting web service: a SQL WHERE text and a sort column.
 */
namespace IxteLin.Models.Home
{
    public class FilterParamModel
    {
        public string Filter { get; set; }
        public string Sort { get; set; }
    }
}
