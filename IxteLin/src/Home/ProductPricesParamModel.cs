/*
 * Query filter for product price lookups, and the priced product rows returned, each with its
 * discounts, barcodes, second units and serial or expiry stock. The list properties of
 * ProductPriceModel have no initializer, so they are null until a caller assigns them.
 */
using System;
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ProductPricesParamModel
    {
        public long? StoreCode { get; set; }
        public string Search { get; set; }
        public long? PriceListCode { get; set; }
        public long? DocumentTypeCode { get; set; }
        public long? DiscountListCode { get; set; }
        public string Date { get; set; }
        public bool IsShopMode { get; set; }
        public string Sort { get; set; }
        /// <summary>
        /// Nullable here, while ProductPriceModel.CanSale is a plain bool.
        /// </summary>
        public bool? CanSale { get; set; }
    }

    public class ProductPriceModel
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public Decimal BuyPrice { get; set; }
        public Decimal SalePrice { get; set; }
        public string StateSerial { get; set; }
        public string StateSerialName { get; set; }
        public long? TaxTypeCode { get; set; }
        public string TaxTypeName { get; set; }
        public long UnitCode { get; set; }
        public string UnitName { get; set; }
        public long UnitCount { get; set; }
        public Int32 UnitDecimalCount { get; set; }
        public long? CodePart { get; set; }
        /// <summary>
        /// Discount is a single decimal on the row, separate from the per-rule entries in
        /// DiscountList, and nothing here derives one from the other.
        /// </summary>
        public decimal Discount { get; set; }
        public List<ProductDiscountModel> DiscountList { get; set; }
        public Boolean IsWeightBarcode { get; set; }
        public string DiscountName { get; set; }
        public DiscountType DiscountType { get; set; }
        public List<BarcodeModel> Barcodes { get; set; }
        public List<ProductUnitPriceModel> SecondUnits { get; set; }
        public List<ProductInventoryModel> SerialList { get; set; }

        /// <summary>
        /// Tax and Toll are nullable, while TaxInPrice is a plain bool that defaults to false.
        /// </summary>
        public decimal? Tax { get; set; }
        public decimal? Toll { get; set; }

        public bool TaxInPrice { get; set; }
        /// <summary>
        /// Code starts at -1, so an unset row differs from one with code 0. CanReturn, CanSale and
        /// OrderCountAlarm are set to their default values explicitly.
        /// </summary>
        public long Code { get; set; } = -1;
        public bool CanReturn { get; set; } = false;
        public bool CanSale { get; set; } = false;
        public decimal OrderCountAlarm { get; set; } = 0;
    }

    public class ProductDiscountModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        public long ProductCode { get; set; }
        public string ProductName { get; set; }
        public long? CodePart { get; set; }
        /// <summary>
        /// Discount is a long and DiscountType a plain int here, while ProductPriceModel uses a
        /// decimal and the DiscountType enum.
        /// </summary>
        public long Discount { get; set; }
        public int DiscountType { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// Each bound is kept both as a nullable DateTime and as a string, and either nullable
        /// bound may be absent.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public string FromDateLocal { get; set; }
        public DateTime? ToDate { get; set; }
        public string ToDateLocal { get; set; }
    }

    public class BarcodeModel
    {
        public long? Id { get; set; }
        public long? ProductCode { get; set; }
        public string ProductId { get; set; }
        public string Barcode { get; set; }
    }

    public class ProductUnitPriceModel
    {
        public string ProductId { get; set; }
        public string UnitName { get; set; }
        public long UnitCode { get; set; }
        public Int32 UnitDecimalCount { get; set; }
        public Decimal Price { get; set; }
        /// <summary>
        /// Each entry pairs a second unit's code and name with its Price and Ratio, all for one
        /// ProductId.
        /// </summary>
        public Decimal Ratio { get; set; }
    }

    public class ProductInventoryModel
    {
        public string SerialNumber { get; set; }
        /// <summary>
        /// Count is a decimal, so stock for a serial can be fractional. ExpireDate is a string.
        /// </summary>
        public Decimal Count { get; set; }
        public string ProductId { get; set; }
        public string ExpireDate { get; set; }
    }

}
