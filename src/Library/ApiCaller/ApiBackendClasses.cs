/*
 * Packs a username and password into a JSON body shaped as {"user": {"username": ..., "pwd":
 * ...}}. The properties are private getters, but Json.NET still serializes them because each one
 * carries a JsonProperty attribute.
 */
namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    using Newtonsoft.Json;

    internal class UserAuth
    {
        public UserAuth(string username, string pwd)
        {
            this.User = new UserCredentials(username, pwd);
        }

        [JsonProperty(PropertyName = "user")]
        private UserCredentials User { get; }
    }

    internal class UserCredentials
    {
        public UserCredentials(string username, string pwd)
        {
            this.Username = username;
            this.Pwd = pwd;
        }

        [JsonProperty(PropertyName = "username")]
        private string Username { get; }

        [JsonProperty(PropertyName = "pwd")]
        private string Pwd { get; }
    }
}
