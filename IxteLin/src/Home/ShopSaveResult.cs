/*
 * Reply after saving a shop invoice: the new code and factor number with its year, a message, the
 * invoice and paid totals, and print settings.
 */
using System;

namespace IxteLin.Models.Home
{
    public class ShopSaveResult
    {
        public long Code { get; set; }
        public long FactorNumber { get; set; }
        public long CurrentYear { get; set; }
        public string Message { get; set; }
        public Boolean PrintAfterSave { get; set; }
        public decimal FactorPrice { get; set; }
        public decimal PaidPrice { get; set; }
        public string DefaultReportId { get; set; }
    }
}
