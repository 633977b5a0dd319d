/*
 * Holds a list of basic user records with a Count value that is stored separately from the list's
 * length.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UsersResponse
    {
        public UsersResponse()
        {
        }

        public List<UserBasicInfo> Users { get; set; }
        public int Count { get; set; }
    }
}
