/*
 * Pairs each job id with the Questions to be answered for it, and wraps several such scripts
 * together with a count.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Script
    {
        public Script()
        {
        }

        public int JobId { get; set; }
        public Questions FieldSets { get; set; }
    }

    public class PrintMultipleJobsResponse
    {
        public PrintMultipleJobsResponse()
        {
        }

        public Script[] Scripts { get; set; }
        public int Count { get; set; }
    }
}
