/*
 * Request shape for inserting a sale invoice. FactorInsertParamModel bundles one header, the sale
 * articles, TrsArtikles carrying cash desk, bank and cheque details, payment parts with amount and
 * interest, a rounding value and a zero-price switch. The types hold data only, and no member here
 * validates or links them.
 */
using System;
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class FactorInsertParamModel
    {
        public SaleDocumentHeaderParamModel Header { get; set; }
        public List<SaleDocumentArticleModel> Artikles { get; set; }
        public List<TrsDocumentArticleParamModel> TrsArtikles { get; set; }
        public long RoundValue { get; set; }
        public List<PaymentPartDetailModel> PaymentPartList { get; set; }
        /// <summary>
        /// Nullable, so it has three states: an unset value is null, which is distinct from an
        /// explicit false.
        /// </summary>
        public bool? IsAllowZeroPrice { get; set; }
    }
    public class SaleDocumentHeaderParamModel
    {
        public long? FactorNumber { get; set; }
        /// <summary>
        /// These four codes start at -1, not 0, so a header whose caller never sets them carries
        /// -1.
        /// </summary>
        public long FactorSerial { get; set; } = -1;
        public long DocumentTypeCode { get; set; } = -1;
        public long CustomerCode { get; set; } = -1;
        public long StoreCode { get; set; } = -1;
        public long? CodeAtf { get; set; }
        public string ProductDeliveryAddress { get; set; }
        public long? Customer2Code { get; set; }
        public string Summery { get; set; }
        public string FactorDatePersian { get; set; }
        public string CustomerDesc { get; set; }
        /// <summary>
        /// Defaults to 1, while the other numeric fields default to -1 or 0.
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1;
        public long? ShoppingCenterCode { get; set; }
        public long? MarketerCode { get; set; }
        public string FactorTime { get; set; }
        public string EtcTel { get; set; }
        public long? PosSystemCode { get; set; }
        public long? ToStoreCode { get; set; }
        public bool NumberingSave { get; set; }
        public long? CurrencyCode { get; set; }
        public long? BaseDocumentCode { get; set; }
        public long? SaleSystemCode { get; set; }
        public long? StoreHandlingCode { get; set; }
        /// <summary>
        /// Non-nullable with no initializer, so it is 0 when not set.
        /// </summary>
        public long WebUserCode { get; set; }

    }

    public class SaleDocumentArticleModel
    {
        /// <summary>
        /// Every field is nullable, so an article can be sent with only the values known. Tax,
        /// Toll, Discount, SumPrice and Amount are decimals.
        /// </summary>
        public long? Index { get; set; }
        public long? Code { get; set; }
        public decimal? Tax { get; set; }
        public decimal? Toll { get; set; }
        public long? ProductCode { get; set; }
        public string ProductId { get; set; }
        public long? UnitCode { get; set; }
        public decimal? Discount { get; set; }
        public decimal? SumPrice { get; set; }
        public decimal? Amount { get; set; }
        public string ProductSerialNumber { get; set; }
        public string Summery { get; set; }
        public string TrackingCode { get; set; }
        public string TrackingDate { get; set; }
        public long? ArticleBaseCode { get; set; }
        public string ExpireDate { get; set; }
    }
    public class TrsDocumentArticleParamModel
    {
        /// <summary>
        /// Code is the only non-nullable number here and defaults to 0. TrsOperationType is an
        /// enum, so its default is the enum value 0.
        /// </summary>
        public long Code { get; set; }
        public long? CashDeskCode { get; set; }
        public long? BankCode { get; set; }
        public long? ChequeBookCode { get; set; }
        public long? ChequeCode { get; set; }
        public long? ChequeType { get; set; }
        public string ChequeBankName { get; set; }
        public string TrackingCode { get; set; }
        public string TrackingDate { get; set; }
        public int? TrsType { get; set; }
        public decimal? Price { get; set; }
        public long? CurrencyCode { get; set; }
        public decimal? CurrencyRate { get; set; }
        public string Summery { get; set; }
        public string TelEtc { get; set; }
        public TrsOperationType TrsOperationType { get; set; }
        public decimal? Commission { get; set; }
    }

    public class PaymentPartDetailModel
    {
        /// <summary>
        /// Holds the tracking date twice, as a string and as a nullable DateTime, and nothing here
        /// keeps the two in step.
        /// </summary>
        public string TrackingDateLocal { get; set; }
        public string TrackingCode { get; set; }
        public decimal Amount { get; set; }
        public decimal InterestAmount { get; set; }
        public DebitType DebitType { get; set; }
        public DateTime? TrackingDate { get; set; }
    }
}
