using System.Net;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// A failed API call; StatusCode and ErrorResponse are set when the server answered.
    /// </summary>
    public class SmartJobManagerApiException : SmartJobManagerException
    {
        public SmartJobManagerApiException(string message)
            : base(message)
        {
        }

        public SmartJobManagerApiException(string message, HttpStatusCode statusCode, ErrorResponse errorResponse)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorResponse = errorResponse;
        }

        public HttpStatusCode StatusCode { get; }

        public ErrorResponse ErrorResponse { get; }
    }
}
