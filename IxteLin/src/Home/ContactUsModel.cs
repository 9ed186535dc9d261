/*
 * A contact form message with sender details, subject and text, stored with RegDate both as a
 * DateTime and as a string.
 */
using System;

namespace IxteLin.Models.Home
{
    public class ContactUsModel
    {
        public long Code { get; set; }
        public string Name { get; set; }
        public string Tell { get; set; }
        public string Email { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public DateTime RegDate { get; set; }
        public string RegDatePersian { get; set; }
    }
}
