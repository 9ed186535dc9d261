/*
 * A shop site user with login, contact, address and account link fields. ProvinceCode and
 * CodeShahr are strings, while CitiesModel uses long codes, so matching them needs a conversion.
 */
namespace IxteLin.Models.Home
{
    public class WebUserModel
    {
        public long UserCode { get; set; }
        public string FullName { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public string MobileNo { get; set; }
        public string TelNo { get; set; }
        public string ProvinceCode { get; set; }
        public string CodeShahr { get; set; }
        public string PassNo { get; set; }
        public string LockSerial { get; set; }
        public string Email { get; set; }
        public string SavePlace { get; set; }
        public string Address { get; set; }
        public string BirthDate { get; set; }
        public string Reg_Date { get; set; }
        public string TmpId { get; set; }
        /// <summary>
        /// ParentCode, CodeTarafH, MoainNo and TafsilNo are non-nullable and default to 0 when
        /// unset.
        /// </summary>
        public long ParentCode { get; set; }
        public long CodeTarafH { get; set; }
        public long MoainNo { get; set; }
        public long TafsilNo { get; set; }
    }
}
