/*
 * Service call outcome: a success flag, return code and parameters, final messages, and TGn_Error
 * entries that ErrorDescription joins into one text.
 */
namespace IxteLin.Models
{
    public class TGn_Error
    {
        public string ColName { get; set; }
        public string Group { get; set; }
        public TGnErrorType ErrorType { get; set; }
        public string Description { get; set; }
        public long ErrorCode { get; set; }
        public string MessageText { get; set; }
        public string Solution { get; set; }
        public string HelpIndex { get; set; }
    }

    public class TGN_ServiceResult
    {
        public TGn_Error[] Errors { get; set; }
        public string[] FinalMessages { get; set; }
        public bool ReturnValue { get; set; }
        public string ReturnCode { get; set; }
        public string ReturnParams { get; set; }
        /// <summary>
        /// Adds a newline only once msg is non-empty, so "A","B" gives "A\nB". A leading null or
        /// empty Description adds nothing, so null,"B" gives "B". Errors must not be null.
        /// </summary>
        public string ErrorDescription()
        {
            string msg = "";
            foreach (TGn_Error item in Errors)
                msg += (msg != "" ? "\n" : "") + item.Description;
            return msg;
        }
    }
}
