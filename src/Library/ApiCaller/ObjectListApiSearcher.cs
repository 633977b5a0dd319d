/*
 * Debounces searches. Each Search call stores the query parameters and restarts a 200 ms timer, so
 * only the last call in a quick burst runs a query. When the timer elapses, it raises
 * SearchStarted and calls a search function obtained fresh from the factory, with a fixed limit of
 * 15. It then raises SearchResultsRetrieved with the list, or with null if the query threw. A
 * shared counter lets only the newest query report. System.Timers.Timer raises Elapsed on a
 * thread-pool thread when no SynchronizingObject is set, so both events reach their handlers off
 * the UI thread.
 */
namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    using FennoNo.SmartJobManager.Library.Search;
    using FennoNo.SmartJobManager.Library.Session;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;

    using log4net;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class ObjectListApiSearcher<T> : IDisposable
    {
        #region Fields

        private const int globalListLimit = 15;
        private static readonly ILog log = LogManager.GetLogger(typeof(ObjectListApiSearcher<T>));
        /// <summary>
        /// Invoked once per query rather than once in the constructor, so a later query can use a
        /// different search function.
        /// </summary>
        private readonly Func<SearchFunction<T>> _getSearchFunction;
        private string _searchString;
        private SearchMode _searchMode;
        private SearchProperty _searchProperty;
        private int _searchCount;

        #endregion

        #region Events

        public event EventHandler SearchStarted;
        public event EventHandler<List<T>> SearchResultsRetrieved;

        #endregion

        #region Delegates

        public delegate Task<List<TResult>> SearchFunction<TResult>(
            int limit,
            string searchString,
            SearchMode searchMode,
            SearchProperty searchProperty);

        #endregion

        #region Properties

        /// <summary>
        /// AutoReset is left at its default of true, so the elapsed handler must stop the timer
        /// first to keep each burst to one query.
        /// </summary>
        private readonly Timer searchTimeout = new Timer { Interval = 200 };

        #endregion

        #region Constructors and Destructors

        public ObjectListApiSearcher(Func<SearchFunction<T>> getSearchFunction)
        {
            this.searchTimeout.Elapsed += this.SearchTimeout_Elapsed;
            this._getSearchFunction = getSearchFunction;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The parameter fields are read when the query starts, so they hold the values from the
        /// most recent Search call. Because this is async void, every failure is caught below
        /// instead of escaping to the timer thread.
        /// </summary>
        private async void SearchTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.searchTimeout.Stop();

            this.SearchStarted?.Invoke(this, EventArgs.Empty);
            // Only the newest query reports: an older one that ends after it is dropped.
            var search = System.Threading.Interlocked.Increment(ref this._searchCount);

            try
            {
                var data = await this._getSearchFunction()(globalListLimit, this._searchString, this._searchMode, this._searchProperty);
                // Example: "ab" starts query 1; 250 ms later "abc" starts query 2. If query 1
                // finishes after query 2 began, 1 != 2 and its results are discarded.
                if (search == this._searchCount)
                {
                    this.SearchResultsRetrieved?.Invoke(this, data);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed search query, server down!", ex);
                // A failed query reports no results (null), so the loading state still ends.
                if (search == this._searchCount)
                {
                    this.SearchResultsRetrieved?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier parameters. Calls arriving less than 200 ms apart keep postponing
        /// the query, so typing "a", "ab", "abc" quickly issues one query for "abc".
        /// </summary>
        public void Search(string query, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.CodeOrName)
        {
            this._searchString = query;
            this._searchMode = searchMode;
            this._searchProperty = searchProperty;

            this.ResetTimer();
        }

        private void ResetTimer()
        {
            this.searchTimeout.Stop();
            this.searchTimeout.Start();
        }

        /// <summary>
        /// Disposing the timer stops any further Elapsed callbacks, so Search must not be called
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            this.searchTimeout?.Dispose();
        }

        #endregion
    }
}
