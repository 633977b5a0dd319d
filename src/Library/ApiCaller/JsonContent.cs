/*
 * Wraps any object as a UTF-8 JSON request body serialized with the current JsonConvert defaults.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class JsonContent : StringContent
    {
        public JsonContent(object data) : base(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
        {

        }
    }
}
