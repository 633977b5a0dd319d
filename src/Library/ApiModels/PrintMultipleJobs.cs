/*
 * Request bodies for acting on several jobs by id, with an optional owner, project and account for
 * the print request.
 */
using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class PrintMultipleJobsRequest
    {
        public PrintMultipleJobsRequest()
        {
        }

        public List<int> JobsIds { get; set; }
        public string Owner { get; set; }
        public int? ProjectId { get; set; }
        /// <summary>
        /// Account is left out of the JSON when null, while a null ProjectId is still written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Account { get; set; }
    }

    public class DeleteMultipleJobsRequest
    {
	public DeleteMultipleJobsRequest()
	{
	}

        public List<int> JobsIds { get; set; }
    }
}
