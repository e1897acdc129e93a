/*
 * Runs whole jobs end to end. Each test loads its own rule sets into the host, then drives
 * EventListener's create, update and comment hooks or SLATimer.Run over the loaded manager. The
 * results are read back from the issue entities, the cancel fields, the mail outbox and the issue
 * widget store. There is no constructor: each test's Load replaces the static host state, which is
 * why the tests can't run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Infrastructure.Managers;
using Countersoft.Gemini.Infrastructure.TimerJobs;
using Countersoft.Gemini.Mailer;
using SLA.Models;
using Xunit;

namespace SLA.Tests
{
    // One test a job, each through the listener, the timer or the app's cache as Gemini reaches them.
    public class JobTests
    {
        [Fact]
        public void BeforeCreateSetsFieldsByLabelAndVetoesWithTheTranslatedMessage()
        {
            // Rule set 1 needs both rules: the issue is being created and its title contains
            // "crash". Rule set 2 vetoes any new issue whose status is Closed, and gives a
            // translation key.
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onBeforeCreate": true,
                   "rules": [ { "field": "issue", "operator": "Equal", "value": "Created" }, { "field": "title", "operator": "Contains", "value": "crash" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Type", "Bug" ] }, { "type": "Field", "parameters": [ "Status", "In Progress" ] } ] },
                 { "id": 2, "enabled": true, "onBeforeCreate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "Closed" } ],
                   "actions": [ { "type": "Veto", "parameters": [ "No closed issues", "veto.closed" ] } ] }]
                """).Load();
            // Both issues start with type 2 and differ in status. The closed one is raised by user
            // 2 so the veto message is translated.
            var crash = Gemini.Args(Gemini.Issue("""{ "entity": { "projectId": 1, "title": "App crash", "typeId": 2, "statusId": 1 } }"""));
            var closed = Gemini.Args(Gemini.Issue("""{ "entity": { "projectId": 1, "title": "Done", "typeId": 2, "statusId": 3 } }"""), 2);

            new EventListener().BeforeCreateFull(crash);
            new EventListener().BeforeCreateFull(closed);

            // The labels "Bug" and "In Progress" resolve to ids 1 and 2 in project 1's template.
            Assert.Equal(1, crash.Issue.Entity.TypeId);
            Assert.Equal(2, crash.Issue.Entity.StatusId);
            Assert.False(crash.Cancel);
            // Only the issue with status 3, Closed, matches rule set 2 and is cancelled.
            Assert.True(closed.Cancel);
            Assert.Equal("Une fiche ne peut pas être créée fermée", closed.CancelMessage);
        }

        [Fact]
        public void BeforeUpdateSetsPriorityOfAnIssueWhoseStatusMatches()
        {
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onBeforeUpdate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "In Progress" }, { "field": "issue", "operator": "Equal", "value": "Updated" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Priority", "High" ] } ] }]
                """).Load();
            // Status 2 is "In Progress", so only issue 7 satisfies both rules of the set.
            var matching = Gemini.Issue("""{ "entity": { "id": 7, "projectId": 1, "statusId": 2, "priorityId": 1 } }""");
            var other = Gemini.Issue("""{ "entity": { "id": 8, "projectId": 1, "statusId": 1, "priorityId": 1 } }""");

            new EventListener().BeforeUpdateFull(Gemini.Args(matching));
            new EventListener().BeforeUpdateFull(Gemini.Args(other));

            Assert.Equal(2, matching.Entity.PriorityId);
            Assert.Equal(1, other.Entity.PriorityId);
        }

        [Fact]
        public void AfterCreateMailsEveryKindOfRecipientAndIgnoresVeto()
        {
            // The Veto action runs after the issue was created, and the test checks it doesn't
            // cancel. The Notification lists one of each recipient kind.
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onAfterCreate": true,
                   "rules": [ { "field": "type", "operator": "Equal", "value": "Bug" } ],
                   "actions": [ { "type": "Veto", "parameters": [ "never after" ] },
                                { "type": "Notification", "parameters": [ "{resource};{reporter};{currentuser};{follower};{CF_Customer Email};{Support Team};boss@example.com", "1" ] } ] }]
                """).Load();
            // User 3 is the acting user, user 2 the resource, user 1 both reporter and watcher,
            // with originator data that includes an address.
            var args = Gemini.Args(Gemini.Issue("""
                { "entity": { "id": 20, "projectId": 1, "title": "Login broken", "typeId": 1, "reportedBy": 1, "resources": [ 2 ], "watchers": [ 1 ],
                              "originatorData": "Dana|dana@customer.example" },
                  "customFields": [ { "name": "Customer Email", "type": "T", "entity": { "customFieldId": 1, "data": "eve@customer.example;not a mail" } } ] }
                """), 3);

            new EventListener().AfterCreateFull(args);

            Assert.False(args.Cancel);
            // Seven entries yield six addresses in entry order: resource, originator address,
            // acting user, watcher, the valid part of the text field, and the literal address. The
            // invalid part "not a mail" is dropped, and the group adds no address beyond these.
            Assert.Equal(new[] { "bob@example.com", "dana@customer.example", "carol@example.com", "alice@example.com", "eve@customer.example", "boss@example.com" },
                EmailHelper.Outbox.Select(m => m.To));
            Assert.All(EmailHelper.Outbox, m => Assert.Equal("[SUP-20] Login broken", m.Subject));
            // The template's placeholders are filled for each recipient, so the first message is
            // addressed by the resource user's name.
            Assert.Equal("Hello Bob, SUP-20 Login broken: http://localhost/gemini", EmailHelper.Outbox[0].Body);
        }

        [Fact]
        public void OneTimeRuleSetFiresOnceAndStopProcessingSkipsLaterSets()
        {
            // Set 1 comes first by sequence. It is one-time and stops processing, so on its first
            // firing set 2 is skipped.
            Gemini.Host("""
                [{ "id": 1, "sequence": 1, "enabled": true, "onAfterUpdate": true, "oneTimeAction": true, "stopProcessing": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "In Progress" } ],
                   "actions": [ { "type": "Notification", "parameters": [ "{currentuser}", "2" ] }, { "type": "Field", "parameters": [ "Priority", "High" ] } ] },
                 { "id": 2, "sequence": 2, "enabled": true, "onAfterUpdate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "In Progress" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Severity", "Major" ] } ] }]
                """).Load();
            var issue = Gemini.Issue("""{ "entity": { "id": 30, "projectId": 1, "title": "Slow", "statusId": 2, "priorityId": 1, "severityId": 1 } }""");

            new EventListener().AfterUpdateFull(Gemini.Args(issue));
            // After the first update severity is still 1, which proves set 2 did not run.
            Assert.Equal(1, issue.Entity.SeverityId);

            // On the second update set 1 has already fired for issue 30 and is skipped, so set 2
            // runs. Only the first run's single mail exists.
            new EventListener().AfterUpdateFull(Gemini.Args(issue));

            Assert.Equal("SUP-30 is yours", Assert.Single(EmailHelper.Outbox).Subject);
            Assert.Equal(2, issue.Entity.SeverityId);
            // Fired one-time rule sets are stored for each issue in the issue widget store, under
            // the app and control ids.
            var fired = GeminiApp.GeminiContext().IssueWidgetStore.Get<IssueRuleActionData>(30, AppConstants.AppId, AppConstants.ControlId);
            Assert.Equal(new[] { 1 }, fired.Value.ActionsFired);
        }

        [Fact]
        public void CommentRulesRunBeforeAndAfterAComment()
        {
            // Set 1 runs before a comment is created. The "urgent" match is case-insensitive
            // against "URGENT", and the source rule names the Inboxes field added below. Set 2
            // runs after the comment, through the commented flag.
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onBeforeCreate": true,
                   "rules": [ { "field": "comment", "operator": "Contains", "value": "urgent" }, { "field": "commentsourcetype", "operator": "Equal", "value": "Email" },
                              { "field": "commentsource", "operator": "Contains", "value": "Inboxes" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Priority", "High" ] } ] },
                 { "id": 2, "enabled": true, "onAfterCreate": true,
                   "rules": [ { "field": "commented", "operator": "Equal", "value": "true" } ],
                   "actions": [ { "type": "Notification", "parameters": [ "{reporter}", "1" ] } ] }]
                """).Load();
            var issue = Gemini.Issue("""{ "entity": { "id": 40, "projectId": 1, "title": "Slow", "priorityId": 1, "reportedBy": 1 } }""");
            var comment = Gemini.Json<IssueComment>("""{ "issueId": 40, "comment": "This is URGENT", "originatorType": "Email", "originatorData": "dana@customer.example" }""");
            var args = new IssueCommentEventArgs { Context = GeminiApp.GeminiContext(), User = GeminiApp.Cache().Users.Get(1), Issue = issue, Entity = comment };
            // The Inboxes lookup field has to be in the cache before the listener evaluates the
            // comment source rule.
            GeminiApp.Cache().CustomFields.Items.Add(Gemini.Json<CustomField>("""
                { "id": 9, "name": "Inboxes", "type": "L", "isList": true, "isStaticLookup": true, "lookupData": [ { "key": "1", "value": "customer.example" } ] }
                """));

            var listener = new EventListener();
            // BeforeComment applies only the before-create set, so no mail exists yet.
            // AfterComment then sends the single reporter mail.
            listener.BeforeComment(args);
            Assert.Empty(EmailHelper.Outbox);
            listener.AfterComment(args);

            Assert.Equal(2, issue.Entity.PriorityId);
            Assert.Equal("alice@example.com", Assert.Single(EmailHelper.Outbox).To);
        }

        [Fact]
        public void SLARuleSetsStartAndStopTheClock()
        {
            // Set 10 assigns SLA 1 to bugs on create and on update. Set 11 stops the clock when
            // the issue becomes Closed.
            Gemini.Host("""
                [{ "id": 10, "slaId": 1, "enabled": true, "onBeforeCreate": true, "onBeforeUpdate": true,
                   "rules": [ { "field": "type", "operator": "Equal", "value": "Bug" } ],
                   "actions": [ { "type": "Field", "parameters": [ "SLAId", "1" ] } ] },
                 { "id": 11, "slaId": 1, "enabled": true, "onBeforeUpdate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "Closed" } ],
                   "actions": [ { "type": "StopClock", "parameters": [] } ] }]
                """).Load();
            var issue = Gemini.Issue("""{ "entity": { "projectId": 1, "title": "Down", "typeId": 1, "statusId": 1 } }""");

            new EventListener().BeforeCreateFull(Gemini.Args(issue));
            Assert.Equal(1, issue.Entity.SLAId);
            // Assigning the SLA also starts its status at 3.
            Assert.Equal(3, issue.Entity.SLAStatus);

            // The issue is given an id and closed, with 120 minutes left and 360 passed, before
            // the update runs.
            issue.Entity.Id = 50;
            issue.Entity.StatusId = 3;
            issue.SLATimeLeftMinutes = 120;
            issue.SLATimePassedMinutes = 360;
            new EventListener().BeforeUpdateFull(Gemini.Args(issue));

            // StopClock stores 999 and copies 360 passed and 120 left into SLAStatusTimePassed and
            // SLAResolution.
            Assert.Equal(999, issue.Entity.SLAStatus);
            Assert.Equal(360, issue.Entity.SLAStatusTimePassed);
            Assert.Equal(120, issue.Entity.SLAResolution);
            // Set 11 had no name in the JSON; after loading it is named from its SLA.
            Assert.Equal("SLA - Standard", GeminiApp.Cache().RulesActions.Get(11).Name);
        }

        [Fact]
        public void TimerSavesEachIssuesSLAStatusFromItsTimeLeft()
        {
            var host = Gemini.Host();
            // Each tuple is issue id, starting SLA status and minutes left.
            host.Issues.AddRange(new[] { (60, 2, 400), (61, 3, 200), (62, 3, 30), (63, 1, 0), (64, 998, 0), (65, 999, 400) }.Select(i =>
                Gemini.Json<Countersoft.Gemini.Commons.Dto.IssueDto>($$"""{ "entity": { "id": {{i.Item1}}, "projectId": 1, "slaId": 1, "slaStatus": {{i.Item2}} }, "isInSLA": true, "slaTimeLeftMinutes": {{i.Item3}} }""")));
            var manager = host.Load();

            new SLATimer().Run(manager);

            // The timer moves the status both ways with time left: issue 60 rises from 2 to 3, and
            // issues 61 and 62 fall. Statuses 998 and 999 are kept whatever the time left.
            Assert.Equal(new int?[] { 3, 2, 1, 0, 998, 999 }, manager.GetFiltered(new IssuesFilter()).Select(i => i.Entity.SLAStatus));
        }

        [Fact]
        public void TimerRunsEnabledOnTimerRuleSetsAndSavesWhatTheyChange()
        {
            // Sets 1 and 3 are enabled and one-time. Set 2 is disabled even though its rule would
            // match issue 70.
            var host = Gemini.Host("""
                [{ "id": 1, "enabled": true, "onTimer": true, "oneTimeAction": true,
                   "rules": [ { "field": "priority", "operator": "Equal", "value": "Low" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Priority", "High" ] } ] },
                 { "id": 2, "enabled": false, "onTimer": true,
                   "rules": [ { "field": "priority", "operator": "Equal", "value": "Low" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Severity", "Major" ] } ] },
                 { "id": 3, "enabled": true, "onTimer": true, "oneTimeAction": true,
                   "rules": [ { "field": "severity", "operator": "Equal", "value": "Minor" } ],
                   "actions": [ { "type": "Notification", "parameters": [ "boss@example.com", "1" ] } ] }]
                """);
            host.Issues.Add(Gemini.Issue("""{ "entity": { "id": 70, "projectId": 1, "priorityId": 1, "severityId": 1 } }"""));
            var manager = host.Load();

            new SLATimer().Run(manager);

            var saved = manager.GetFiltered(new IssuesFilter()).Single();
            // The timer saves the priority change through the manager, and severity stays 1
            // because set 2 is disabled.
            Assert.Equal(2, saved.Entity.PriorityId);
            Assert.Equal(1, saved.Entity.SeverityId);
            // Both enabled sets fired and were recorded, in the order 1, 3.
            Assert.Equal(new[] { 1, 3 }, GeminiApp.GeminiContext().IssueWidgetStore.Get<IssueRuleActionData>(70, AppConstants.AppId, AppConstants.ControlId).Value.ActionsFired);
        }

        [Fact]
        public void ScheduleIsSavedInTheGlobalConfigurationElseEveryMinute()
        {
            Gemini.Host().Load();
            var store = GeminiApp.GeminiContext().GlobalConfigurationWidgetStore;
            var timer = new SLATimer();
            // With no saved schedule the interval falls back to one minute.
            AppCache.Instance.Config.Schedule = null;
            Assert.Equal(1, timer.GetInterval(store).Minutes);

            // SetInterval stores the schedule in the global configuration widget store under the
            // app id. GetInterval then reads it back from there.
            timer.SetInterval(store, new TimerJobSchedule(15));

            Assert.Equal(15, timer.GetInterval(store).Minutes);
            Assert.Equal(15, store.Get<SLAConfig>(AppConstants.AppId).Value.Schedule.Minutes);
        }

        [Fact]
        public void CompiledRuleSetsFillTheirSearchFilter()
        {
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onTimer": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "Open|Closed|Nope" }, { "field": "title", "operator": "Contains", "value": "login" },
                              { "field": "startdate", "operator": "GreaterThan", "value": "2026-01-01" }, { "field": "slatimeleft", "operator": "LessThan", "value": "1:30" },
                              { "field": "cf_Customer Email", "operator": "Equal", "value": "" } ] }]
                """).Load();

            // Loading compiles every rule set, and the compiled list holds this single set.
            var compiled = AppCache.Instance.GetRulesAndActions().Single();

            // Status labels resolve to ids 1 and 3, and the unknown "Nope" is dropped from both
            // the values and the filter.
            Assert.Equal(new[] { 1, 3 }, compiled.CompiledRules[0].IntValues);
            // "1:30" is read as hours and minutes, giving 90. A time-left rule also limits the
            // search to SLA items.
            Assert.Equal(90, compiled.CompiledRules[3].IntValues.Single());
            Assert.Equal("1|3", compiled.Filter.Statuses);
            Assert.Equal("login", compiled.Filter.SearchKeywords);
            Assert.Equal("2026-01-01", compiled.Filter.InitialStartDate);
            Assert.True(compiled.Filter.OnlySLAItems);
            // An Equal rule on a custom field adds a filter entry keyed by that field's id
            // followed by a pipe.
            Assert.Equal("1|", compiled.Filter.CustomFieldsAcrossTemplates.Single().Key);
            Assert.Equal("-|3", compiled.Filter.CustomFieldsAcrossTemplates.Single().Value);
        }

        [Fact]
        public void DebugModeWritesEachRuleSetsMatchLog()
        {
            var host = Gemini.Host("""
                [{ "id": 1, "name": "In progress", "enabled": true, "onBeforeUpdate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "In Progress" } ], "actions": [] }]
                """);
            // Debug mode must be set on the host before Load.
            host.Settings.SchedulerDebugMode = true;
            host.Load();
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is redirected to capture the match log. The finally block restores it
            // so later tests keep the normal console.
            Console.SetOut(output);

            try
            {
                new EventListener().BeforeUpdateFull(Gemini.Args(Gemini.Issue("""{ "entity": { "id": 110, "projectId": 1, "statusId": 1 } }""")));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("RULE: In progress (1) - Checking issue: 110", output.ToString());
            // The log names the operator and both ids: status 2, "In Progress", was looked for and
            // the issue had 1.
            Assert.Contains("Status ids didn't match using operator Equal. Looked for 2 and found 1", output.ToString());
        }
    }
}
