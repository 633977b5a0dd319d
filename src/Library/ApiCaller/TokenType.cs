namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    /// <summary>
    /// The OAuth grant a call needs: the client itself, a trusted (impersonated) user, or a user's
    /// own login info.
    /// </summary>
    public enum TokenType
    {
        ClientCredentials,
        TrustedUser,
        LoginInfo
    }
}
