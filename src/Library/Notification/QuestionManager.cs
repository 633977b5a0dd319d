/*
 * Shows the questions attached to each script of a print response and sends the answers to the
 * server one job at a time. Answers are kept by question id in one dictionary shared by all
 * scripts and all follow-up rounds, so a repeated question is filled in from the earlier choice
 * instead of being shown again. The server may reply with further questions for the same job, and
 * these are handled recursively.
 */
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Windows.Control;
namespace  FennoNo.SmartJobManager.Library.Notification
{
    public static class QuestionManager
    {
        /// <summary>
        /// True only while a question is on screen; the finally block resets it even if showing the
        /// question throws.
        /// </summary>
        public static bool IsQuestionDisplayed { get; private set; }

        public static async Task<bool> ManageQuestionsAsync(FennoNo.SmartJobManager.Library.ApiModels.PrintMultipleJobsResponse allQuestions)
        {
            if (allQuestions != null)
            {
                //q1id - answer
                IDictionary<object, string> answers = new Dictionary<object, string>();
                foreach (Script script in allQuestions.Scripts)
                {
                    // Stops at the first job whose questions were cancelled, so later scripts are
                    // not processed.
                    if (!await ManageQuestionsAsync(script.JobId, script.FieldSets, answers))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static async Task<bool> ManageQuestionsAsync(int jobId, Questions questions, IDictionary<object, string> answers)
        {
            foreach (Question question in questions)
            {
                //check whether this question has been already answered in previous continuations
                if (answers.ContainsKey(question.Id))
                {
                    string answer = answers[question.Id];
                    // Reuses the earlier answer; one given without a field sets none. If no field
                    // has that name, this throws.
                    if (answer != null)
                    {
                        question.Fields.FirstOrDefault(x => x.Name.ToString() == answer).Value = true;
                    }
                    continue;
                }

                try
                {
                    IsQuestionDisplayed = true;

                    if (!new NotificationProvider().ShowQuestion(question))
                    {
                        return false;
                    }
                }
                finally
                {
                    IsQuestionDisplayed = false;
                }
                Field[] fields = question.Fields.ToArray();
                // Records an answer only when the question has a type or any fields. The stored
                // value is the name of the first field set to true, or null when no field is set.
                if (question.Type != QuestionTypes.None || fields.Length != 0)
                {
                    //q1id - answer
                    answers.Add(question.Id, question.Fields.FirstOrDefault(x => x.Value is true)?.Name);
                }
            }

            PrintMultipleJobsResponse jobsToPrint = await ApiCallerAccessor.Caller.AnswerQuestions(jobId, questions.Answers);
            if (jobsToPrint != null && jobsToPrint.Count > 0)
            {
                // A cancelled follow-up question cancels the run too.
                return await ManageQuestionsAsync(jobId, jobsToPrint.Scripts.Single(x => x.JobId == jobId).FieldSets, answers);
            }
            return true;
        }
    }
}
