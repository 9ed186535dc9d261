/*
 * EShopModel holds the shop's identity, serial, logo bytes and a finish date as a string.
 * EShopConfigSetting holds its active flag, document type, and default customer, customer group
 * and detail account group codes.
 */
using System;

namespace IxteLin.Models.Home
{
    public class EShopModel
    {
        public long Id_Sanad { get; set; }
        public string Th_FullName { get; set; }
        public string LockSerial { get; set; }
        public string NickName { get; set; }
        public byte[] LogoImage { get; set; }
        public string FinishDate { get; set; }
        public string ShopType { get; set; }
    }
    public class EShopConfigSetting
    {
        public string Name { get; set; }
        public Boolean IsActive { get; set; }
        public long DocumentType { get; set; }
        public Boolean IsNewCorrespondent { get; set; }
        public long DefaultCustomer { get; set; }
        public long DefaultCustomerGroup { get; set; }
        public long DefaultDetailAccountGroup { get; set; }
    }
}
