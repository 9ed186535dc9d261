/*
 * A product part as shown in store listings and detail pages. It holds stored prices, TaxType, up
 * to five named properties and colours, a thumbnail as bytes and as a string, and paging counts.
 * Its display price methods match those of PartGroupLinkKalaModel and VitrinDetailModel, so all
 * three give the same price for the same inputs.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace IxteLin.Models.Home
{
    public class KalaPartModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        public string Shenaseh { get; set; }
        public string ShenasehKala { get; set; }
        public string UnitName { get; set; }
        public long CodeUnit { get; set; }
        public string NameGroup { get; set; }
        public string CodeGroup { get; set; }
        public long Mojodi { get; set; }
        public string Tozihat { get; set; }
        public string Model { get; set; }
        public long KalaPrice { get; set; }
        public long KalaNewPrice { get; set; }
        public long Price { get; set; }

        /// <summary>
        /// Only TaxType 2 gets the extra amount: KalaPrice times (maliyat + avarez) over 100,
        /// rounded to a whole number with to-even midpoints, converted by Text.ToLong, then added.
        /// For example, 125 with a sum of 10 gives 12.5, which rounds to 12, so the result is 137.
        /// Because the two rates are only summed, swapping the arguments gives the same result.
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
        public long TaxType { get; set; }
        public long KalaTakhfifPersent { get; set; }
        public byte[] PicThumb { get; set; }
        public string PicThumbString { get; set; }
        public string Property01 { get; set; }
        public string Property02 { get; set; }
        public string Property03 { get; set; }
        public string Property04 { get; set; }
        public string Property05 { get; set; }
        public string NameProperty01 { get; set; }
        public string NameProperty02 { get; set; }
        public string NameProperty03 { get; set; }
        public string NameProperty04 { get; set; }
        public string NameProperty05 { get; set; }
        public string Color01 { get; set; }
        public string Color02 { get; set; }
        public string Color03 { get; set; }
        public string Color04 { get; set; }
        public string Color05 { get; set; }
        public long TotalRowCount { get; set; }
        /// <summary>
        /// Initialized empty, so it is not null unless reassigned.
        /// </summary>
        public List<PropertyModel> Property { get; set; } = new List<PropertyModel>();
        public string CodePartProperty { get; set; }
        public long PageRecordCount { get; set; }
    }
}
