/*
 * Calls each IssueFieldsHelper action directly on issues built from JSON against the freshly
 * loaded sample host. Each call's bool return is checked: false when the named label, value or
 * user isn't found, or when the issue already holds it, and true when the entity changes. Most
 * tests chain calls on a single args object, so each assertion relies on the state the previous
 * call left.
 */
using System;
using System.Collections.Generic;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Extensibility.Events;
using SLA.Helpers;
using Xunit;

namespace SLA.Tests
{
    // Each field action's not-found, no-change and changed branches.
    public class IssueFieldsHelperTests
    {
        public IssueFieldsHelperTests()
        {
            Gemini.Host().Load();
        }

        /// <summary>
        /// Wraps issue JSON in event args; the acting user defaults to user 1.
        /// </summary>
        static IssueDtoEventArgs Args(string issue, int userId = 1) => Gemini.Args(Gemini.Issue(issue), userId);

        /// <summary>
        /// For field actions the parameters list starts with a field name, followed by the value or
        /// values. The clock actions take no parameters, and SwitchSLA takes an SLA id plus an
        /// optional second value.
        /// </summary>
        static bool Run(Func<IssueDtoEventArgs, List<string>, bool> action, IssueDtoEventArgs args, params string[] parameters)
        {
            return action(args, new List<string>(parameters));
        }

        [Fact]
        public void MetaFieldsAreSetByLabelInTheProjectsTemplate()
        {
            // Every meta field starts at id 1, so each successful action below must move it away
            // from 1.
            var args = Args("""{ "entity": { "projectId": 1, "statusId": 1, "typeId": 1, "priorityId": 1, "severityId": 1, "resolutionId": 1 } }""");
            var actions = new (Func<IssueDtoEventArgs, List<string>, bool> Action, string Label, Func<Issue, int> Read)[]
            {
                (IssueFieldsHelper.Status, "Closed", i => i.StatusId),
                (IssueFieldsHelper.Type, "Task", i => i.TypeId),
                (IssueFieldsHelper.Priority, "High", i => i.PriorityId),
                (IssueFieldsHelper.Severity, "Major", i => i.SeverityId),
                (IssueFieldsHelper.Resolution, "Fixed", i => i.ResolutionId)
            };

            foreach (var field in actions)
            {
                // A label missing from the project's template leaves the field as it is and
                // returns false.
                Assert.False(Run(field.Action, args, "Field", "Nope"));
                // Labels match in any letter case.
                Assert.True(Run(field.Action, args, "Field", field.Label.ToUpperInvariant()));
                Assert.NotEqual(1, field.Read(args.Issue.Entity));
                // Setting the label the issue already has returns false, because nothing changes.
                Assert.False(Run(field.Action, args, "Field", field.Label));
            }

            // Project 2 uses template 2, and "Open" isn't found there. This shows labels are
            // looked up in the issue's own project template, not across all templates.
            args.Issue.Entity.ProjectId = 2;
            GeminiApp.Cache().Projects.Items.Add(new Project { Id = 2, TemplateId = 2 });
            Assert.False(Run(IssueFieldsHelper.Status, args, "Status", "Open"));
        }

        [Fact]
        public void DatesAndPercentComplete()
        {
            var args = Args("""{ "entity": { "projectId": 1, "startDate": "2026-03-01T00:00:00", "estimatedHours": 1, "loggedHours": 2 } }""");

            // The same date as the stored one counts as no change.
            Assert.False(Run(IssueFieldsHelper.StartDate, args, "StartDate", "2026-03-01"));
            Assert.True(Run(IssueFieldsHelper.DueDate, args, "DueDate", "2026-04-01"));
            Assert.Equal(new DateTime(2026, 4, 1), args.Issue.Entity.DueDate);
            // Text that doesn't parse as a date clears StartDate to null, and that counts as a
            // change.
            Assert.True(Run(IssueFieldsHelper.StartDate, args, "StartDate", "soon"));
            Assert.Null(args.Issue.Entity.StartDate);
            // "auto" derives the percentage from logged over estimated hours. 2 logged against 1
            // estimated would be 200, and the stored result is 100.
            Assert.True(Run(IssueFieldsHelper.PercentComplete, args, "PercentComplete", "auto"));
            Assert.Equal(100, args.Issue.Entity.PercentComplete);
            Assert.False(Run(IssueFieldsHelper.PercentComplete, args, "PercentComplete", "100"));
            Assert.True(Run(IssueFieldsHelper.PercentComplete, args, "PercentComplete", "40"));
            // A value that isn't a number returns false.
            Assert.False(Run(IssueFieldsHelper.PercentComplete, args, "PercentComplete", "lots"));
            // With zero estimated hours "auto" can't compute anything, so it returns false and
            // keeps the 40 set before.
            args.Issue.Entity.EstimatedHours = 0;
            Assert.False(Run(IssueFieldsHelper.PercentComplete, args, "PercentComplete", "auto"));
            Assert.Equal(40, args.Issue.Entity.PercentComplete);
        }

        [Fact]
        public void ComponentsAndVersionsByName()
        {
            var args = Args("""{ "entity": { "projectId": 1 } }""");

            // A component name not found for project 1 returns false. The match is
            // case-insensitive, and a second add of the same component is no change.
            Assert.False(Run(IssueFieldsHelper.Component, args, "Component", "Mobile"));
            Assert.True(Run(IssueFieldsHelper.Component, args, "Component", "web"));
            Assert.False(Run(IssueFieldsHelper.Component, args, "Component", "Web"));
            Assert.Equal(new[] { 1 }, args.Issue.Entity.Components);
            // "None" returns false while no fixed-in version is set, and true once one is,
            // clearing FixedInVersionId. An unknown version name returns false.
            Assert.False(Run(IssueFieldsHelper.Version, args, "Version", "None"));
            Assert.False(Run(IssueFieldsHelper.Version, args, "Version", "2.0"));
            Assert.True(Run(IssueFieldsHelper.Version, args, "Version", "1.0"));
            Assert.False(Run(IssueFieldsHelper.Version, args, "Version", "1.0"));
            Assert.True(Run(IssueFieldsHelper.Version, args, "Version", "None"));
            Assert.Null(args.Issue.Entity.FixedInVersionId);
        }

        [Fact]
        public void ResourcesAndFollowersByUsernameOrPlaceholder()
        {
            // The reporter is user 3, the current resource is user 2, and the acting user is user
            // 1.
            var args = Args("""{ "entity": { "projectId": 1, "reportedBy": 3, "resources": [ 2 ] } }""");

            Assert.False(Run(IssueFieldsHelper.Resource, args, "Resource", "bob"));
            Assert.False(Run(IssueFieldsHelper.Resource, args, "Resource", "nobody"));
            // "-3" stands for the acting user, so user 1 is appended after the existing resource
            // 2.
            Assert.True(Run(IssueFieldsHelper.Resource, args, "Resource", "-3"));
            Assert.Equal(new[] { 2, 1 }, args.Issue.Entity.Resources);
            // "0" empties the resource list.
            Assert.True(Run(IssueFieldsHelper.Resource, args, "Resource", "0"));
            Assert.Empty(args.Issue.Entity.Resources);

            args.Issue.Entity.Resources = new List<int> { 2 };
            // Traced from the data, "-4" gives the resources (user 2) and "-5" gives the reporter
            // (user 3). They become the watchers in that order.
            Assert.True(Run(IssueFieldsHelper.Followers, args, "Followers", "-4", "-5"));
            Assert.Equal(new[] { 2, 3 }, args.Issue.Entity.Watchers);
            // No new watcher is added, so this returns false.
            Assert.False(Run(IssueFieldsHelper.Followers, args, "Followers", "-4", "carol"));
            Assert.False(Run(IssueFieldsHelper.Followers, args, "Followers", "nobody"));
            // Swapping in a blank user means the acting-user placeholder "-3" adds nobody to
            // either list.
            args.User = new User();
            Assert.False(Run(IssueFieldsHelper.Followers, args, "Followers", "-3"));
            Assert.False(Run(IssueFieldsHelper.Resource, args, "Resource", "-3"));
        }

        [Fact]
        public void CustomFieldsTakeTheirDefinitionsType()
        {
            var args = Args("""
                { "entity": { "projectId": 1 },
                  "customFields": [ { "name": "Colours", "entity": { "customFieldId": 5, "data": "Red|" } }, { "name": "Size", "entity": { "customFieldId": 2, "numericData": 1 } },
                                    { "name": "Due", "entity": { "customFieldId": 3 } } ] }
                """);

            // The issue carries only the three fields listed above, so a field it doesn't hold
            // returns false.
            Assert.False(Run(IssueFieldsHelper.CustomField, args, "Customer Email", "a@b.example"));
            // A list field's value is stored with a trailing pipe, and the entity's Tag is set as
            // well.
            Assert.True(Run(IssueFieldsHelper.CustomField, args, "Colours", "Blue"));
            Assert.Equal("Blue|", args.Issue.CustomFields["Colours"].Entity.Data);
            Assert.Equal("u", args.Issue.CustomFields["Colours"].Entity.Tag);
            // Numeric fields compare by value, so "1" against stored 1 returns false.
            Assert.False(Run(IssueFieldsHelper.CustomField, args, "Size", "1"));
            Assert.True(Run(IssueFieldsHelper.CustomField, args, "Size", "3"));
            Assert.Equal(3, args.Issue.CustomFields["Size"].Entity.NumericData);
            Assert.True(Run(IssueFieldsHelper.CustomField, args, "Due", "2026-05-01"));
            Assert.Equal(new DateTime(2026, 5, 1), args.Issue.CustomFields["Due"].Entity.DateData);
            Assert.False(Run(IssueFieldsHelper.CustomField, args, "Due", "2026-05-01"));
        }

        [Fact]
        public void SLAAndClockActions()
        {
            // SLA 2 has a time of 60 minutes. The issue is in SLA with 100 minutes left and 380
            // passed.
            GeminiApp.Cache().SLA.Items.Add(new SLAData { Id = 2, Name = "Gold", Time = 60 });
            var args = Args("""{ "entity": { "projectId": 1 }, "isInSLA": true, "slaTimeLeftMinutes": 100, "slaTimePassedMinutes": 380 }""");
            var issue = args.Issue.Entity;

            // Setting SLAId also sets SLAStatus to 3 and zeroes the status time passed.
            Assert.True(Run(IssueFieldsHelper.SLAId, args, "SLAId", "1"));
            Assert.Equal((1, 3, 0), (issue.SLAId, issue.SLAStatus, issue.SLAStatusTimePassed));
            // The SLAId action doesn't replace an SLA already set, unlike SwitchSLA below.
            Assert.False(Run(IssueFieldsHelper.SLAId, args, "SLAId", "2"));
            // Pausing stores 998 as the status and copies the 380 minutes passed. A second pause
            // is no change.
            Assert.True(Run(IssueFieldsHelper.PauseClock, args));
            Assert.Equal((998, 380), (issue.SLAStatus, issue.SLAStatusTimePassed));
            Assert.False(Run(IssueFieldsHelper.PauseClock, args));
            // Resuming clears the status to null.
            Assert.True(Run(IssueFieldsHelper.ResumeClock, args));
            Assert.Null(issue.SLAStatus);
            Assert.False(Run(IssueFieldsHelper.ResumeClock, args));
            // Stopping stores 999 and keeps the 100 minutes left as SLAResolution.
            Assert.True(Run(IssueFieldsHelper.StopClock, args));
            Assert.Equal((999, 100), (issue.SLAStatus, issue.SLAResolution));
            Assert.False(Run(IssueFieldsHelper.StopClock, args));
            // Switching to the SLA the issue already has, or to id 0, returns false.
            Assert.False(Run(IssueFieldsHelper.SwitchSLA, args, "1"));
            Assert.False(Run(IssueFieldsHelper.SwitchSLA, args, "0"));
            Assert.True(Run(IssueFieldsHelper.SwitchSLA, args, "2"));
            // Time left is recomputed from the new SLA: 60 minutes minus the 380 already passed
            // gives -320.
            Assert.Equal((2, "Gold", -320), (issue.SLAId, args.Issue.SLA.Name, args.Issue.SLATimeLeftMinutes));
            // With a second parameter of 1 the switch restarts the clock. The status returns to 3,
            // time passed goes to 0 and time left becomes 480, unlike the plain switch that kept
            // the 380 passed.
            Assert.True(Run(IssueFieldsHelper.SwitchSLA, args, "1", "1"));
            Assert.Equal((3, 480, 0), (issue.SLAStatus, args.Issue.SLATimeLeftMinutes, issue.SLAStatusTimePassed));
            issue.SLAStatusTimePassed = 10;
            Assert.True(Run(IssueFieldsHelper.ResetClock, args));
            Assert.Equal(0, issue.SLAStatusTimePassed);
            // Outside an SLA the clock actions have nothing to act on, so pausing returns false.
            args.Issue.IsInSLA = false;
            Assert.False(Run(IssueFieldsHelper.PauseClock, args));
        }
    }
}
