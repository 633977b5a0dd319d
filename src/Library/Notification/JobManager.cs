/*
 * Keeps the process-wide list of print jobs waiting for user action and drives the notification
 * popups for them. RefreshJobs fetches the job list from the server and merges it in AddJobs,
 * while Print, PrintAll, Delete and DeleteAll send actions to the server and take finished jobs
 * out of the list. Every change to the list raises JobsListChanged and calls RecheckJobsList,
 * which runs at most one background task at a time that keeps showing the front job while jobs
 * remain. jobsLock guards list edits, and StopRefreshingJobs, DeleteAllCount and CurrentJobId keep
 * refreshes from undoing deletes or unloading a job PrintAll is still printing.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.Control;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiCaller;
using PopupAction = FennoNo.SmartJobManager.Library.UdpCaller.PopupAction;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public static class JobManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(JobManager));

        /// <summary>
        /// Set only while DeleteAll() runs; RefreshJobs returns without merging while it is true,
        /// so a refresh cannot re-add jobs that are being deleted.
        /// </summary>
        private static bool StopRefreshingJobs = false;

        /// <summary>
        /// Counts the server deletes of DeleteAll(), so a refresh whose server snapshot was taken
        /// before one does not add the deleted jobs back.
        /// </summary>
        private static int DeleteAllCount = 0;

        /// <summary>
        /// Id of the job PrintAll is printing; UnloadJob refuses to remove that job while it is
        /// set, so a refresh that no longer lists it cannot finish it early.
        /// </summary>
        private static int? CurrentJobId = null;

        /// <summary>
        /// Backing field created lazily by jobsNeedingAction; AddJobs replaces it with a sorted
        /// copy.
        /// </summary>
        private static ObservableCollection<Job> _jobsNeedingAction;
        /// <summary>
        /// Guards edits of the job list; RefreshJobs takes it only inside AddJobs, after its server
        /// calls have finished.
        /// </summary>
        private static object jobsLock = new object();
        /// <summary>
        /// Makes the check and start of the notification task in RecheckJobsList atomic.
        /// </summary>
        private static object notificationLock = new object();
        /// <summary>
        /// Background loop started by RecheckJobsList; while it is non-null, new list changes do
        /// not start another loop.
        /// </summary>
        public static Task notificationShower = null;

        public enum JobActions
        {
            Print,
            PrintAll,
            Delete,
            DeleteAll
        }

        /// <summary>
        /// Falls back to 0 when the array conversion returns null.
        /// </summary>
        public static int JobCount => jobsNeedingAction.TryConvertToArray()?.Length ?? 0;
        /// <summary>
        /// Builds a summary job over all listed jobs and returns an empty Job when there are none.
        /// Counts are summed, and a field is kept only when all jobs share it: two jobs of 3 and 5
        /// pages on different paper give PageCount 8 and Paper -1, and differing Duplex values give
        /// null.
        /// </summary>
        public static Job MultipleJobsInfo
        {
            get
            {
                Job info = new Job();
                var jobsArr = jobsNeedingAction.TryConvertToArray();
                if (jobsArr == null || jobsArr.Length == 0)
                    return info;

                info.Name = SessionManager.LanguageController.GetTranslation("MultipleJobs");
                var queueNames = jobsArr.Select(x => x.QueueName).Distinct();
                info.QueueName = queueNames.Count() == 1 ? queueNames.First() : SessionManager.LanguageController.GetTranslation("MultipleValues");
                info.PageCount = jobsArr.Sum(x => x.PageCount);
                info.ColorCount = jobsArr.Sum(x => x.ColorCount);
                var papers = jobsArr.Select(x => x.Paper).Distinct();
                info.Paper = papers.Count() == 1 ? papers.First() : -1;
                var duplexes = jobsArr.Select(x => x.Duplex).Distinct();
                info.Duplex = duplexes.Count() == 1 ? duplexes.First() : null;
                // Jobs without a price are left out; if none has one, IsActual is true because All
                // over an empty sequence is true, and Min and Max are 0.
                info.PriceRange = new Price
                {
                    IsActual = jobsArr.Where(x => x.PriceRange != null).All(x => x.PriceRange.IsActual),
                    Min = jobsArr.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Min),
                    Max = jobsArr.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Max),
                };
                return info;
            }
        }
        public static event EventHandler JobsListChanged;

        /// <summary>
        /// Both getter and setter attach the change handler, so the collection rebuilt by AddJobs
        /// still raises JobsListChanged and reaches RecheckJobsList.
        /// </summary>
        private static ObservableCollection<Job> jobsNeedingAction
        {
            get
            {
                if (_jobsNeedingAction == null)
                {
                    _jobsNeedingAction = new ObservableCollection<Job>();
                    _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
                }

                return _jobsNeedingAction;
            }
            set
            {
                _jobsNeedingAction = value;
                _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
            }
        }

        public static event EventHandler<Job> CurrentJobUpdated;
        /// <summary>
        /// Runs for every change to the current collection: listeners are notified first, then
        /// RecheckJobsList decides from the change kind whether to start the popup loop.
        /// </summary>
        private static void _jobsNeedingAction_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            JobsListChanged?.Invoke(null, EventArgs.Empty);
            RecheckJobsList(e.Action);
        }

        private static INotificationProvider _notificationProvider;
        /// <summary>
        /// The provider is created on first use and then reused for every popup, login and job
        /// display.
        /// </summary>
        private static INotificationProvider notificationProvider
        {
            get
            {
                if (_notificationProvider == null)
                {
                    _notificationProvider = new NotificationProvider();
                }

                return _notificationProvider;
            }
        }
        public static void AddJob(Job job)
        {
            lock (jobsLock)
            {
                // Inserted at the front, where ProcessJob picks it up; the Add event starts the
                // popup loop if none is running.
                jobsNeedingAction.Insert(0, job);
            }
        }

        private static void AddJobs(List<Job> jobs)
        {
            lock (jobsLock)
            {
                // Jobs whose server Etag changed are swapped in place, and their JobCompleted
                // subscribers are moved onto the new instance so those subscribers stay with the
                // job.
                jobsNeedingAction.Where(x => jobs.Any(y => y.Id == x.Id && y.Etag != x.Etag)).ToList().ForEach(item =>
                {
                    int index = jobsNeedingAction.IndexOf(item);
                    var updatedJob = jobs.FirstOrDefault(x => x.Id == item.Id);
                    updatedJob.SetJobCompletedInvocationList(jobsNeedingAction[index].GetAndClearJobCompletedInvocationList());
                    jobsNeedingAction[index] = updatedJob;
                });

                // Jobs the server no longer lists are unloaded, except the one PrintAll holds
                // through CurrentJobId.
                jobsNeedingAction.Where(x => !jobs.Any(y => y.Id == x.Id)).ToList().ForEach(x =>
                {
                    UnloadJob(x);
                });

                // Jobs not yet in the list are inserted at the front, raising Add events.
                jobs.Where(x => !jobsNeedingAction.Any(y => y.Id == x.Id)).ToList().ForEach(x =>
                {
                    jobsNeedingAction.Insert(0, x);
                });


                // converting a list back into ObservableCollection removes all subscribers from the notify action of the list (it creates a new list). we need to subscribe to the new list manually

                jobsNeedingAction = new ObservableCollection<Job>(jobsNeedingAction.OrderByDescending(x => x.DateSql));

                // The rebuild above puts the newest job by DateSql first and raises no change
                // event itself. When jobs remain, their prices are rechecked and the newest is
                // reported as the current job; when none remain, notificationShower is cleared so
                // the next change can start the loop again.
                if (jobsNeedingAction.Count > 0)
                {
                    var firstJob = jobsNeedingAction.FirstOrDefault();
                    jobsNeedingAction.ToList().ForEach(x =>
                    {
                        x.PriceRange?.CheckActuality();
                    });
                    CurrentJobUpdated?.Invoke(null, firstJob);
                    return;
                }

                notificationShower = null;
            }
        }


        /// <summary>
        /// Skipped entirely while DeleteAll is in progress, and dropped when one ran during the
        /// server call. Refreshing then also reports the jobs as the current job.
        /// </summary>
        public static async Task RefreshJobs(bool updateCurrentUserAccounts)
        {
            if (StopRefreshingJobs)
                return;
            
            // Snapshot of the delete counter before the awaits. For example, with a snapshot of 2,
            // a DeleteAll() that finishes meanwhile raises the counter to 3, so the check below
            // sees 2 != 3 and returns.
            var deleteAllCount = DeleteAllCount;
            var jobs = await ApiCallerAccessor.Caller.GetJobs();
            if (updateCurrentUserAccounts && SessionManager.IsUserLoggedIn)
                await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts();
            if (StopRefreshingJobs || deleteAllCount != DeleteAllCount)
                return;

            // With projects enabled, every fetched job gets the Project required action, so
            // JobCompatible treats these jobs as one group for PrintAll and DeleteAll(job).
            if (SessionManager.CurrentServerInfo.Projects.Enabled)
                jobs.ForEach(x => x.RequiredActions.Add(Job.RequiredAction.Project));

            AddJobs(jobs);
        }

        public static void ShowNotification(PopupAction act)
        {
            notificationProvider.ShowPopup(act);
        }

        /// <summary>
        /// Prints one job. It leaves the list only when QuestionManager returns true for the server
        /// response; a 205 Reset Content API error resets the job in place and other API errors
        /// propagate. Any other exception is logged, then HandleServerError resets the job and
        /// reconnects.
        /// </summary>
        public static async Task Print(Job job, string username, int project, string account)
        {
            try
            {
                var jobsIds = new List<int> { job.Id };
                var response = await ApiCallerAccessor.Caller.PrintJobs(jobsIds, username, project, account);

                if (await QuestionManager.ManageQuestionsAsync(response))
                {
                    lock (jobsLock)
                    {
                        UnloadJob(job);
                    }
                }
            }
            catch (SmartJobManagerApiException httpEx)
            {
                if (httpEx.StatusCode == HttpStatusCode.ResetContent)
                    ResetJob(job);
                else
                    throw;
            }
            catch (Exception ex)
            {
                log.Error("An unexpected error while printing a job.", ex);
                HandleServerError(job);
            }
        }

        /// <summary>
        /// Blocks on the server delete while holding jobsLock, so AddJobs cannot merge meanwhile.
        /// Wait wraps failures in AggregateException, which the general catch handles by resetting
        /// the job and reconnecting.
        /// </summary>
        public static void Delete(Job job)
        {
            List<int> ids = new List<int> { job.Id };
            lock (jobsLock)
            {
                try
                {
                    ApiCallerAccessor.Caller.DeleteJobs(ids).Wait();
                    UnloadJob(job);
                }
                catch (Exception ex)
                {
                    log.Error("An unexpected error while deleting a job.", ex);
                    HandleServerError(job);
                }
            }
        }

        /// <summary>
        /// Recovers from a failed job call in this order: the job is reset, the session is dropped,
        /// stored user auth info is cleared, the user is logged out and the connection is reopened
        /// synchronously.
        /// </summary>
        private static void HandleServerError(Job job)
        {
            ResetJob(job);
            SessionManager.Disconnect();
            UniversalSettings.ResetUserAuthInfoSettings();
            SessionManager.UserSession?.Logout();
            SessionManager.Connect().Wait();
        }

        private static void ResetJob(Job job)
        {
            // Looks the job up by id, because the caller may hold an older instance that AddJobs
            // has replaced; nothing happens if the job is gone.
            jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id)?.Reset();
        }

        private static void UnloadJob(Job job)
        {
            // The job PrintAll is working on stays in the list until PrintAll clears CurrentJobId
            // and unloads it itself.
            if (CurrentJobId.HasValue && CurrentJobId == job.Id)
                return;

            // Matched by id for the same reason as in ResetJob; JobFinish runs before Remove, and
            // Remove raises the event that reaches RecheckJobsList.
            var jobToDelete = jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id);
            if (jobToDelete != null)
            {
                jobToDelete.JobFinish();
                jobsNeedingAction.Remove(jobToDelete);
            }
        }

        /// <summary>
        /// Prints every job with the same set of required actions. The list is walked from the end,
        /// but only ids are collected. As with Print, the jobs stay when the questions are not
        /// handled, a 205 response resets the job and other errors propagate.
        /// </summary>
        public static async Task PrintAll(Job job, string username, int project, string account)
        {
            // Set before the ids are collected so refreshes during the server call cannot unload
            // the anchor job; finally clears it on every path.
            CurrentJobId = job.Id;
            var listToPrint = new List<int>();
            lock (jobsLock)
            {
                for (int i = jobsNeedingAction.Count; i > 0; i--)
                {
                    var jobToCheck = jobsNeedingAction[i - 1];
                    if (JobCompatible(job, jobToCheck))
                        listToPrint.Add(jobToCheck.Id);
                }
            }

            try
            {
                var response = await ApiCallerAccessor.Caller.PrintJobs(listToPrint, username, project, account);
                // The anchor job is dropped from the id list so the removal below skips it, and it
                // is finished through UnloadJob once CurrentJobId is cleared. The other printed
                // jobs are removed without JobFinish.
                listToPrint.Remove(job.Id);
                if (await QuestionManager.ManageQuestionsAsync(response))
                {
                    lock (jobsLock)
                    {
                        jobsNeedingAction.Where(x => listToPrint.Contains(x.Id)).ToList().ForEach(x =>
                        {
                            jobsNeedingAction.Remove(x);
                        });
                        CurrentJobId = null;
                        UnloadJob(job);
                    }
                }
            }
            catch (SmartJobManagerApiException httpEx)
            {
                if (httpEx.StatusCode == HttpStatusCode.ResetContent)
                    ResetJob(job);
                else
                    throw;
            }
            finally
            {
                CurrentJobId = null;
            }
        }

        /// <summary>
        /// Deletes every listed job on the server and then empties the list. StopRefreshingJobs is
        /// held for the whole call and reset in finally; if the server delete throws, the list is
        /// kept, the counter is unchanged and the error propagates. Clear raises a Reset event,
        /// which does not start the popup loop.
        /// </summary>
        public static void DeleteAll()
        {
            try
            {
                StopRefreshingJobs = true;
                List<int> listToDelete = new List<int>();
                lock (jobsLock)
                {
                    listToDelete = jobsNeedingAction.Select(x => x.Id).ToList();
                }

                if (listToDelete.Count > 0)
                {
                    // Stop execution until we receive all deleted jobs from server, so we don't try to show untracked jobs
                    Task.Run(() => ApiCallerAccessor.Caller.DeleteJobs(listToDelete)).Wait();
                    DeleteAllCount++;
                }

                lock (jobsLock)
                {
                    jobsNeedingAction.Clear();
                }
            }
            finally
            {
                StopRefreshingJobs = false;
            }
        }

        /// <summary>
        /// Removes every job whose required actions match the given job's, walking from the end so
        /// each Remove shifts only positions already visited. It then deletes those ids on the
        /// server while still holding jobsLock. Only the given job gets JobFinish.
        /// </summary>
        public static void DeleteAll(Job job)
        {
            lock (jobsLock)
            {
                List<int> listToDelete = new List<int>();
                for (int i = jobsNeedingAction.Count; i > 0; i--)
                {
                    var jobToCheck = jobsNeedingAction[i - 1];
                    if (JobCompatible(job, jobToCheck))
                    {
                        listToDelete.Add(jobToCheck.Id);
                        jobsNeedingAction.Remove(jobToCheck);
                    }
                }

                // Stop execution until we receive all deleted jobs from server, so we don't try to show untracked jobs
                Task.Run(() => ApiCallerAccessor.Caller.DeleteJobs(listToDelete)).Wait();

                job.JobFinish();
            }
        }

        /// <summary>
        /// True when both jobs carry the same required actions in any order: every action of
        /// original must appear in toCompare, and the counts must match. For example, original {}
        /// against {Project} passes the All check on an empty set but fails on count, 0 against 1.
        /// </summary>
        private static bool JobCompatible(Job original, Job toCompare)
        {
            return original.RequiredActions.All(toCompare.RequiredActions.Contains)
                && original.RequiredActions.Count == toCompare.RequiredActions.Count;
        }


        /// <summary>
        /// Asks for login when the authentication mode needs a user and no session exists, then, if
        /// connected, shows the front job, which is the newest after AddJobs sorts the list.
        /// </summary>
        public static void ProcessJob()
        {
            switch (UniversalSettings.AuthenticationType)
            {
                case UniversalSettings.AuthenticationModes.UserList:
                case UniversalSettings.AuthenticationModes.Authentication:
                    if (SessionManager.UserSession == null)
                    {
                        notificationProvider.ShowLogin();
                    }
                    break;
            }

            var job = jobsNeedingAction.FirstOrDefault();
            if (SessionManager.IsConnected && job != null)
            {
                notificationProvider.ShowJob(job);
            }
        }

        public static void ClearJobs()
        {
            lock (jobsLock)
            {
                // Removes one job at a time, so each removal raises a Remove event instead of the
                // single Reset that Clear would raise.
                while (jobsNeedingAction.Count > 0)
                    jobsNeedingAction.RemoveAt(0);
            }
        }

        /// <summary>
        /// Starts at most one background loop, guarded by notificationLock and notificationShower.
        /// The loop runs only when the triggering change was Add or Remove and jobs remain, and it
        /// shows the front job on each pass until the session disconnects. Once the list is empty
        /// and the session timeout is zero, the user is logged out unless both remember-me and
        /// stored auth info are set. Each pass ends with a full garbage collection and a wait for
        /// finalizers.
        /// </summary>
        public static void RecheckJobsList(NotifyCollectionChangedAction collectionAction)
        {
            lock (notificationLock)
            {
                if (notificationShower != null)
                    return;

                notificationShower = Task.Run(() =>
                {
                    while (jobsNeedingAction.Count > 0 &&
                           (collectionAction == NotifyCollectionChangedAction.Remove || collectionAction == NotifyCollectionChangedAction.Add))
                    {
                        ProcessJob();
                        if (!SessionManager.IsConnected)
                            break;
                        if (SessionManager.UserSession != null && TimeSpan.Compare(SessionManager.UserSession.SessionTimeout, TimeSpan.Zero) == 0 && jobsNeedingAction.Count == 0)
                        {
                            if (!UniversalSettings.RememberMeOption || !UniversalSettings.HasUserAuthenticationInfo)
                            {
                                SessionManager.UserSession.Logout();
                            }
                        }
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    // Cleared when the loop ends, so the next list change can start a new loop.
                    notificationShower = null;
                });
            }
        }

        /// <summary>
        /// Calls CheckActuality on each job's price under jobsLock, skipping jobs without a price.
        /// </summary>
        public static void ClearPrice()
        {
            lock (jobsLock)
            {
                foreach (var job in jobsNeedingAction)
                {
                    job.PriceRange?.CheckActuality();
                }
            }
        }
    }
}
