using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Project
    {
        /// <summary>
        /// Id of the project
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }


        /// <summary>
        /// Has project active
        /// </summary>
        [JsonProperty("active")]
        public bool IsActive { get; set; }


        /// <summary>
        /// code
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }


        /// <summary>
        /// Name of the project
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }


        /// <summary>
        /// Description of the project
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }


        /// <summary>
        /// Is project marked as favorite
        /// </summary>
        [JsonProperty("favorite")]
        public bool Favorite { get; set; }


        /// <summary>
        /// The star is hidden for projects with no code or with code "0".
        /// </summary>
        [JsonIgnore]
        public bool IsStarVisible => !string.IsNullOrEmpty(Code) && Code != "0";

        /// <summary>
        /// True only above 40 characters. A null name gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsNameLong => Name?.Length > 40;
    }
}
