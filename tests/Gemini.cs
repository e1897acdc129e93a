using System.Collections.Generic;
using System.Text.Json;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Mailer;
using SLA.Example;
using Xunit;

// Gemini's state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLA.Tests
{
    // Host data as Gemini hands it over: the example's sample data (users, meta, project, SLA, templates),
    // a custom field of each kind, and each test's own rule sets.
    public static class Gemini
    {
        /// <summary>
        /// Uses the host file's serializer options, so test JSON is read the same way sample.json
        /// is.
        /// </summary>
        public static T Json<T>(string json) => JsonSerializer.Deserialize<T>(json, HostFile.Options);

        /// <summary>
        /// Leaves the host unloaded: callers change settings, issues or rule sets, then call Load.
        /// Debug mode is reset to off and the outbox is emptied.
        /// </summary>
        public static HostFile Host(string rulesActions = "[]")
        {
            var host = HostFile.Read("sample.json");
            host.Settings.SchedulerDebugMode = false;
            host.RulesActions = Json<List<RulesActions>>(rulesActions);
            host.Issues.Clear();
            host.CustomFields.AddRange(Json<List<CustomField>>("""
                [{ "id": 2, "name": "Size", "type": "N" }, { "id": 3, "name": "Due", "type": "D" }, { "id": 4, "name": "Paid", "type": "Y" },
                 { "id": 5, "name": "Colours", "type": "L", "isList": true }, { "id": 6, "name": "Owners", "type": "U" }]
                """));
            EmailHelper.Outbox.Clear();

            return host;
        }

        public static IssueDto Issue(string json)
        {
            var issue = Json<IssueDto>(json);
            // An issue without slaId looks up SLA 0.
            issue.SLA = GeminiApp.Cache().SLA.Get(issue.Entity.SLAId.GetValueOrDefault());

            return issue;
        }

        /// <summary>
        /// Acts as user 1 unless told otherwise.
        /// </summary>
        public static IssueDtoEventArgs Args(IssueDto issue, int userId = 1)
        {
            return new IssueDtoEventArgs(GeminiApp.GeminiContext(), GeminiApp.Cache().Users.Get(userId), issue);
        }
    }
}
