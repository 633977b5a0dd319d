using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
namespace FennoNo.SmartJobManager.Library.Notification
{
    public static class EnumerableExtensions
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EnumerableExtensions));
        /// <summary>
        /// The source may change while it is enumerated, so the conversion is retried.
        /// </summary>
        private const int ConversionAttemptsCount = 3;

        /// <summary>
        /// Tries to convert enumerable to array. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerable"></param>
        /// <returns>Array without null items. Empty array if enumerable is empty and null if all conversion attempts failed.</returns>
        public static T[] TryConvertToArray<T>(this IEnumerable<T> enumerable)
        {
            // Each attempt enumerates the source again from the start.
            for (int i = 0; i < ConversionAttemptsCount; i++)
            {
                try
                {
                    return enumerable.Where(x => x != null).ToArray();
                }
                catch (Exception ex)
                {
                    log.Error($"Conversion to array failed.", ex);
                }
            }
            return null;
        }
    }
}
