/*
 * Carries a single favorite flag for a project.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class ProjectFavorite
    {
        public ProjectFavorite()
        {
        }

        public bool Favorite { get; set; }
    }
}
