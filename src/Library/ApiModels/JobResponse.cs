/*
 * Holds a list of jobs with a Count value that is stored separately from the list's length.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class JobResponse
    {
        public JobResponse()
        {
        }

        public List<Job> Jobs { get; set; }
        public int Count { get; set; }
    }
}
