/*
 * A login user with admin, active and EncryptedPass flags. UserCode is an int here, while
 * WebUserModel.UserCode is a long.
 */
namespace IxteLin.Models.Home
{
    public class UserModel
    {
        public int UserCode { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public long State { get; set; }
        public bool IsAdminUser { get; set; }
        public bool EncryptedPass { get; set; }
        public bool IsActiveUser { get; set; }
        public string UserMobile { get; set; }
    }
}
