namespace FennoNo.SmartJobManager.Library.ApiModels
{
    /// <summary>
    /// Which credential a login info carries; sent as its number in "type".
    /// </summary>
    public enum LoginInfoType
    {
        UserPass,
        Pin,
        Card,
        Unknown
    }
}
