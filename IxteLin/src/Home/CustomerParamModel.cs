/*
 * A customer record with its linked account, group, location, balance, currency and contact data,
 * plus flags for the price lists and roles that apply. It is a flat bag of properties with no
 * behaviour.
 */
using System;

namespace IxteLin.Models.Home
{
    public class CustomerParamModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }
        public string NationalCode { get; set; }
        public string MobileNo { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// TafsilId is a required long, while TafsilCode beside it is nullable, so a record can
        /// carry an id with no code.
        /// </summary>
        public long TafsilId { get; set; }

        public long? TafsilCode { get; set; }
        public string TafsilName { get; set; }
        public decimal? MaxDebit { get; set; }

        public long CustomerGroupCode { get; set; }
        public string CustomerGroupName { get; set; }

        public string TafsilGroupName { get; set; }
        public long? TafsilGroupCode { get; set; }


        public string CityName { get; set; }
        public long? CityCode { get; set; }
        public string ProvinceName { get; set; }
        public long? ProvinceCode { get; set; }

        /// <summary>
        /// Debit, Credit and MaxDebit are nullable, so a missing value stays null instead of
        /// reading as zero.
        /// </summary>
        public decimal? Debit { get; set; }
        public decimal? Credit { get; set; }


        public string CustomerTypeName { get; set; }
        public long? CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public Int32 CurrencyDecimalCount { get; set; }

        /// <summary>
        /// Six separate flags, one per numbered price list, each false by default.
        /// </summary>
        public Boolean HasPriceList1 { get; set; }
        public Boolean HasPriceList2 { get; set; }
        public Boolean HasPriceList3 { get; set; }
        public Boolean HasPriceList4 { get; set; }
        public Boolean HasPriceList5 { get; set; }
        public Boolean HasPriceList6 { get; set; }

        /// <summary>
        /// The role flags are independent booleans, so one record may be customer, supplier,
        /// personnel and marketer at once.
        /// </summary>
        public Boolean IsCustomer { get; set; }
        public Boolean IsPersonnel { get; set; }
        public Boolean IsSupplier { get; set; }
        public Boolean IsMarketer { get; set; }


        public string PostalCode { get; set; }
        public string Tel { get; set; }
        public string EconomicCode { get; set; }
        public string Email { get; set; }
        public string CustomerBankNo { get; set; }
        public Boolean IsRealCustomer { get; set; }
        public string Summery { get; set; }

        public byte[] PicThumb { get; set; }
        public string FileImage { get; set; }
        public Boolean HasPicThumb { get; set; }

        public string BirthDate { get; set; }

        /// <summary>
        /// Held on each row rather than on a list wrapper.
        /// </summary>
        public long TotalRowCount { get; set; }


    }
}
