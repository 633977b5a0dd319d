/*
 * Holds a list of projects with a Count value that is stored separately from the list's length.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class ProjectsResponse
    {
        public ProjectsResponse()
        {
        }

        public List<Project> Projects { get; set; }
        public int Count { get; set; }
    }
}
