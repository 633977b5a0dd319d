/*
 * Carries the login credentials as one object under LoginInfo.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UserValidate
    {
        public AuthInfo LoginInfo { get; set; }
    }
}
