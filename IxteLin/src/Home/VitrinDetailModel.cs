/*
 * One product slot in a showcase, joining the showcase's name, order and template with the
 * product's name, group, thumbnail, stock and prices, plus a cover image and a ShowPrice switch.
 * Its two display methods add a percentage to KalaPrice or NewPrice for TaxType 2, as the part
 * models do.
 */
using System;
using Utils;

namespace IxteLin.Models.Home
{
    public class VitrinDetailModel
    {
        public long Code { get; set; }
        public long CodeVitrin { get; set; }
        public byte[] CoverImage { get; set; }
        public bool ShowPrice { get; set; }
        public long OrderVitrin { get; set; }
        public long OrderVitrinDetails { get; set; }
        public string VitrinName { get; set; }
        public int ShowCount { get; set; }
        public string VitrinUrl { get; set; }
        public string NameKala { get; set; }
        public byte[] PicThumb { get; set; }
        public string NameGroupkala { get; set; }
        public long CodeGroupKala { get; set; }
        public long CodeKala { get; set; }
        public long TaxType { get; set; }
        public long KalaPrice { get; set; }
        public long NewPrice { get; set; }
        /// <summary>
        /// For TaxType 2, adds the rounded (maliyat + avarez) percent of KalaPrice. For example,
        /// 2000 with 9 and 3 gives 240, so the result is 2240. Other types return KalaPrice as
        /// stored.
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
        /// Applies the same rule to NewPrice.
        /// </summary>
        public long DisplayNewPrice(decimal avarez, decimal maliyat)
        {
            if (TaxType == 2)
            {
                long maliyatAvarez = Text.ToLong((Math.Round(NewPrice * (maliyat + avarez) / 100, 0)), -1);
                return NewPrice + maliyatAvarez;
            }
            else
                return NewPrice;
        }
        public long PercentA { get; set; }
        public string Template { get; set; }
        public long Mojodi { get; set; }
        /// <summary>
        /// Nullable here, but a plain long in AdminVitrinDetailsModel.
        /// </summary>
        public long? CodePartProperty { get; set; }

    }
}
