/*
 * A product row listed under a part group, with stored prices, a TaxType and Mojodi. Its methods
 * add a percentage to a price for display.
 */
using System;
using Utils;

namespace IxteLin.Models.Home
{
    public class PartGroupLinkKalaModel
    {
        public long CodePart { get; set; }
        public long CodePartGroup { get; set; }
        public string NameKala { get; set; }
        public long KalaPrice { get; set; }
        public long KalaNewPrice { get; set; }
        public long Price { get; set; }
        public long TotalRowCount { get; set; }
        public long TaxType { get; set; }
        public long Mojodi { get; set; }

        /// <summary>
        /// Only for TaxType 2, adds (maliyat + avarez) percent, rounded to a whole number by
        /// Math.Round with its default to-even midpoint rule. For example, KalaPrice 1000 with 9
        /// and 3 gives 120, so the result is 1120. Any other TaxType returns KalaPrice unchanged.
        /// </summary>
        public long DisplayKalaPrice(decimal avarez, decimal maliyat)
        {
            if (TaxType == 2)
            {
                long maliyatAvarez = Text.ToLong((Math.Round(KalaPrice * (maliyat + avarez) / 100, 0)), -1);
                return KalaPrice + maliyatAvarez;
            }
            else
                return KalaPrice;
        }
        /// <summary>
        /// Applies the same rule to KalaNewPrice.
        /// </summary>
        public long DisplayKalaNewPrice(decimal avarez, decimal maliyat)
        {
            if (TaxType == 2)
            {
                long maliyatAvarez = Text.ToLong((Math.Round(KalaNewPrice * (maliyat + avarez) / 100, 0)), -1);
                return KalaNewPrice + maliyatAvarez;
            }
            else
                return KalaNewPrice;
        }
    }
}
