/*
 * One question and answer pair, keyed by Code.
 */
namespace IxteLin.Models.Admin
{
    public class FaqModel
    {
        public long Code { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}
