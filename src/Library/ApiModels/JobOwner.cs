/*
 * Holds the id and name of a job's owner.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class JobOwner
    {
        public JobOwner()
        {
        }

        public int Id { get; set; }
        public string Name { get; set; }
    }
}
