/*
 * Exercises JobManager against the fixture's stub server: loading arriving jobs, printing,
 * deleting, answering job questions, and server-set field values. Each test starts from a
 * connected session with no jobs. AddJobs creates jobs on the server and waits until every reload
 * they trigger has finished. The server's view of jobs and accounts is then checked through the
 * fixture. _shown follows the job last passed to CurrentJobUpdated, standing in for the job the
 * notification window shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Windows.Control;
using Newtonsoft.Json;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    [Collection("Program")]
    public class JobTests
    {
        private readonly ProgramFixture _fixture;
        private Job _shown;

        public JobTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            // Runs before every test, so each one starts connected with an empty job list.
            _fixture.ConnectWithNoJobs();
        }

        [Fact]
        public void ArrivingJobMakesTheSessionReloadTheJobs()
        {
            Job current = null;
            EventHandler<Job> onUpdate = (sender, job) => current = job;
            JobManager.CurrentJobUpdated += onUpdate;
            try
            {
                var id = _fixture.AddJob("arrived.pdf");

                ProgramFixture.WaitUntil(() => JobManager.JobCount == 1);
                Assert.Equal(id, current.Id);
                Assert.Equal("arrived.pdf", current.Name);
                // A newly arrived job is expected to ask for a project.
                Assert.Contains(Job.RequiredAction.Project, current.RequiredActions);
            }
            finally
            {
                JobManager.CurrentJobUpdated -= onUpdate;
            }
        }

        [Fact]
        public void PrintingOneJobAndThenAllChargesTheAccountAndEmptiesTheList()
        {
            var jobs = AddJobs("one.pdf", "two.pdf", "three.pdf");
            var credit = Credit();

            // Each job costs 1.5, so printing one lowers the credit by 1.5. The project and
            // account given here are expected on the server's job.
            JobManager.Print(jobs[0], Environment.UserName, 2, "credit").Wait();

            Assert.Equal(2, JobManager.JobCount);
            var printed = _fixture.Job(jobs[0].Id);
            Assert.Equal("printed", (string)printed["state"]);
            Assert.Equal(2, (int)printed["projectId"]);
            Assert.Equal("credit", (string)printed["account"]);
            Assert.Equal(credit - 1.5, Credit());

            // As the notification window does, with the job it shows: the newest in the list.
            JobManager.PrintAll(_shown, Environment.UserName, 1, "credit").Wait();

            Assert.Equal(0, JobManager.JobCount);
            Assert.All(jobs.Skip(1), x => Assert.Equal("printed", (string)_fixture.Job(x.Id)["state"]));
            // All three jobs are now charged: 3 × 1.5 = 4.5 below the starting credit.
            Assert.Equal(credit - 4.5, Credit());
        }

        [Fact]
        public void DeletingOneJobAndThenAllEmptiesTheList()
        {
            var jobs = AddJobs("a.pdf", "b.pdf", "c.pdf");

            JobManager.Delete(jobs[1]);

            Assert.Equal(2, JobManager.JobCount);
            Assert.Equal("deleted", (string)_fixture.Job(jobs[1].Id)["state"]);
            // Deleting one job must leave the others untouched on the server.
            Assert.Equal("paused", (string)_fixture.Job(jobs[0].Id)["state"]);

            JobManager.DeleteAll();

            Assert.Equal(0, JobManager.JobCount);
            Assert.All(jobs, x => Assert.Equal("deleted", (string)_fixture.Job(x.Id)["state"]));
        }

        [Fact]
        public void QuestionsAreAnsweredThroughTheDisplayRequestOrCancelThePrint()
        {
            // Two questions. The second is a follow-up, asked only after the first. The field ids
            // 2 for "No" and 4 for "Staple" are the answers checked at the end.
            var script = new object[]
            {
                new { id = 7, type = 0, name = "Print in colour?", fields = new object[] { new { id = 1, name = "Yes", type = 2 }, new { id = 2, name = "No", type = 2 }, new { id = 3, name = "secret", type = 5 } } },
                new { id = 8, type = 0, name = "Staple?", followUp = true, fields = new object[] { new { id = 4, name = "Staple", type = 2 } } }
            };
            var jobs = AddJobs(script, "cancelled.pdf", "answered.pdf", "followed.pdf");
            var cancelled = jobs[0].Id;
            var answered = jobs[1].Id;
            var shown = new List<string>();
            var choices = new Dictionary<string, string>();
            // As QuestionWindow does: a chosen field is set through its Field reference and the
            // block marked answered; either way Value ends the wait.
            EventHandler<NotificationProviderBlockObject> onQuestion = (sender, block) =>
            {
                shown.Add(block.Question.Name);
                if (choices.TryGetValue(block.Question.Name, out var choice))
                {
                    block.Question.Fields.Single(x => x.Name == choice).Value = true;
                    block.UserAnswered = true;
                }

                block.Value = true;
            };
            NotificationProvider.QuestionDisplayRequested += onQuestion;
            try
            {
                // No choice is set, so the first question is cancelled and the job stays paused.
                JobManager.Print(jobs[0], Environment.UserName, 1, "credit").Wait();

                Assert.Equal("paused", (string)_fixture.Job(cancelled)["state"]);
                Assert.Equal(3, JobManager.JobCount);

                // A cancel ends printing all of them, and every job stays.
                JobManager.PrintAll(_shown, Environment.UserName, 1, "credit").Wait();

                Assert.Equal(3, JobManager.JobCount);

                // So does a cancelled follow-up question.
                choices["Print in colour?"] = "No";
                JobManager.Print(jobs[2], Environment.UserName, 1, "credit").Wait();

                Assert.Equal("paused", (string)_fixture.Job(jobs[2].Id)["state"]);
                Assert.Equal(3, JobManager.JobCount);

                choices["Staple?"] = "Staple";
                JobManager.Print(jobs[1], Environment.UserName, 1, "credit").Wait();

                // Each Print or PrintAll asks the colour question again. "Staple?" appears only in
                // the runs where "No" was chosen first.
                Assert.Equal(new[] { "Print in colour?", "Print in colour?", "Print in colour?", "Staple?", "Print in colour?", "Staple?" }, shown);
                var printed = _fixture.Job(answered);
                Assert.Equal("printed", (string)printed["state"]);
                Assert.Equal(2, (int)printed["script"][0]["answer"]);
                Assert.Equal(4, (int)printed["script"][1]["answer"]);
                Assert.Equal(2, JobManager.JobCount);
            }
            finally
            {
                NotificationProvider.QuestionDisplayRequested -= onQuestion;
            }
        }

        [Fact]
        public void PrintAllThatFailsLeavesItsJobToBePrintedAlone()
        {
            AddJobs("first.pdf", "second.pdf");
            var selected = UniversalSettings.SelectedServerInfo;
            // A free port has no server, so every call from the rebuilt caller fails.
            UniversalSettings.SelectedServerInfo = new ServerInfo { Host = "localhost", Port = ProgramFixture.FreePort() };
            ApiCallerAccessor.RefreshCaller();
            try
            {
                Assert.ThrowsAny<AggregateException>(() => JobManager.PrintAll(_shown, Environment.UserName, 1, "credit").Wait());
            }
            finally
            {
                UniversalSettings.SelectedServerInfo = selected;
                ApiCallerAccessor.RefreshCaller();
            }

            // The failed PrintAll leaves the shown job in the list, and it can then be printed
            // alone. One of the two jobs is left.
            JobManager.Print(_shown, Environment.UserName, 1, "credit").Wait();

            Assert.Equal("printed", (string)_fixture.Job(_shown.Id)["state"]);
            Assert.Equal(1, JobManager.JobCount);
        }

        [Fact]
        public void ValuesTheServerSetsOnButtonAndDataSetFieldsAreAnswered()
        {
            var questions = JsonConvert.DeserializeObject<Questions>(
                "[{ \"id\": 9, \"type\": 0, \"name\": \"Finish\", \"fields\": [ { \"id\": 1, \"type\": 3, \"value\": true }, { \"id\": 2, \"type\": 4, \"value\": \"P-100\" } ] }]");

            // Answers are keyed by question id, then field id, both as long. Values set by the
            // server on field types 3 and 4 are expected to count as answers without user input.
            var answers = questions.Answers[9L];

            Assert.Equal(true, answers[1L]);
            Assert.Equal("P-100", answers[2L]);
        }

        /// <summary>
        /// Each arriving job sends its own RefreshJobs packet; all of the reloads are waited for,
        /// so that none of them lands after the test has changed the jobs.
        /// </summary>
        private List<Job> AddJobs(params string[] names)
        {
            return AddJobs(null, names);
        }

        /// <summary>
        /// Each added job costs 1.5 and carries the given question script. The wait needs both the
        /// reload count and the job count, so no late reload changes the list after the test
        /// continues. The jobs are then read back from the server in the order they were added.
        /// </summary>
        private List<Job> AddJobs(object script, params string[] names)
        {
            var reloads = 0;
            EventHandler<Job> onUpdate = (sender, job) =>
            {
                _shown = job;
                reloads++;
            };
            JobManager.CurrentJobUpdated += onUpdate;
            try
            {
                var ids = names.Select(name => _fixture.AddJob(name, 1.5, script)).ToList();
                ProgramFixture.WaitUntil(() => reloads == names.Length && JobManager.JobCount == names.Length);
                var jobs = ApiCallerAccessor.Caller.GetJobs().Result;
                return ids.Select(id => jobs.Single(x => x.Id == id)).ToList();
            }
            finally
            {
                JobManager.CurrentJobUpdated -= onUpdate;
            }
        }

        private double Credit()
        {
            // The first account of the first user in the stub server's state holds the credit that
            // printing lowers.
            return (double)_fixture.State()["users"][0]["accounts"][0]["limits"]["price"];
        }
    }
}
