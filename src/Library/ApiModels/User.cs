/*
 * Returned by user lookups and validation; adds nothing to UserFullInfo.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class User : UserFullInfo
    {
    }
}
