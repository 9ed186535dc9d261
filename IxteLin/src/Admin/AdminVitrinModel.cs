/*
 * Admin-side showcase data. AdminVitrinModel is one showcase with a TotalRowCount,
 * AdminVitrinDetailsModel is one product slot in it, and AdminViewVitrinModel pairs a showcase
 * with its slots.
 */
using System.Collections.Generic;


namespace IxteLin.Models.Admin
{
    public class AdminVitrinDetailsModel
    {
        public long Code { get; set; }
        public long CodeVitrin { get; set; }
        public byte[] CoverImage { get; set; }
        public bool ShowPrice { get; set; }
        public long CodeKala { get; set; }
        public long CodeKalaGroup { get; set; }
        public long OrderVitrinDetails { get; set; }
        /// <summary>
        /// A plain long here, so it is 0 when unset, while VitrinDetailModel uses long?.
        /// </summary>
        public long CodePartProperty { get; set; }
    }
    public class AdminVitrinModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ShowCount is a long here but an int in VitrinModel and VitrinDetailModel.
        /// </summary>
        public long ShowCount { get; set; }
        public long OrderView { get; set; }
        public string Url { get; set; }
        public string Template { get; set; }
        public bool IsActive { get; set; }
        public long TotalRowCount { get; set; }

    }
    public class AdminViewVitrinModel
    {
        public AdminVitrinModel AdminVitrin { get; set; }
        public List<AdminVitrinDetailsModel> AdminVitrinDetailsList { get; set; }
    }
}
