using System;

namespace FennoNo.SmartJobManager.Library
{
    public class SmartJobManagerException : Exception
    {
        public SmartJobManagerException(string message)
            : base(message)
        {
        }
    }
}
