/*
 * A Factor summary row: FactorCode, the date as a string, and FactorMablagh as a long.
 */
using Utils;

namespace IxteLin.Models.Home
{
    public class FactorModel
    {
        public long FactorCode { get; set; }
        public string FactorDate { get; set; }
        public long FactorMablagh { get; set; }
    }
}
