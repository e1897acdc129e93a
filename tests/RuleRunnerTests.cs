/*
 * Exercises RuleRunner against one compiled rule at a time, checking the true-or-false result it
 * gives for each kind of field. Each fact builds an issue from JSON, compiles a single field,
 * operator and value with RuleCompiler, and runs that rule alone. Some facts add organizations or
 * custom fields to GeminiApp.Cache() before their asserts, so later asserts see that cache. The
 * constructor loads the host first, and every fact relies on the users, statuses and other names
 * it provides.
 */
using System.Collections.Generic;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;
using SLA.Helpers;
using SLA.Models;
using Xunit;

namespace SLA.Tests
{
    // RuleRunner's comparisons for each kind of value, on rules compiled as AppCache compiles them.
    public class RuleRunnerTests
    {
        public RuleRunnerTests()
        {
            // xUnit builds a new instance for each fact, so this load runs before every test,
            // including the ones that change the cache.
            Gemini.Host().Load();
        }

        /// <summary>
        /// Parses the issue JSON with Gemini.Issue and passes it to the overload below.
        /// </summary>
        static bool Matches(string issue, string field, string op, string value, IssueComment comment = null, int userId = 0, bool created = false)
        {
            return Matches(Gemini.Issue(issue), field, op, value, comment, userId, created);
        }

        /// <summary>
        /// Compiles the rule with a fixed action and an empty filter, then runs that one rule and
        /// returns Run's result. The acting user comes from the cache by id, so the default 0 is
        /// also looked up there. The out value is discarded.
        /// </summary>
        static bool Matches(IssueDto issue, string field, string op, string value, IssueComment comment = null, int userId = 0, bool created = false)
        {
            var rule = new RuleCompiler().Compile(new RulesActions { Id = 1, Name = "test" }, new Rule { Field = field, Operator = op, Value = value }, new IssuesFilter());

            return new RuleRunner().Run(new List<CompiledRule> { rule }, issue, comment, GeminiApp.Cache().Users.Get(userId), created, false, out _);
        }

        [Fact]
        public void IdsMatchAnyValueAndOrderByTheFirst()
        {
            // The status, priority and project names in these asserts resolve through the loaded
            // host against ids 2, 2 and 1.
            const string issue = """{ "entity": { "projectId": 1, "statusId": 2, "priorityId": 2 } }""";

            // Equal with a pipe list matches when any listed name is the issue's status, yet
            // Contains on a list without it is false.
            Assert.True(Matches(issue, "status", "Equal", "Open|In Progress"));
            Assert.False(Matches(issue, "status", "Contains", "Open|Closed"));
            Assert.False(Matches(issue, "status", "NotEqual", "In Progress"));
            // Ordering compares by the priority itself, so the same priority sits above Low and
            // not below High.
            Assert.True(Matches(issue, "priority", "GreaterThan", "Low"));
            Assert.False(Matches(issue, "priority", "LessThan", "High"));
            Assert.True(Matches(issue, "project", "Equal", "Support"));
        }

        [Fact]
        public void NullableIdsMatchNoneAndEmptyRules()
        {
            // With no version id, both None and an empty value count as equal, so NotEqual to
            // empty is false.
            const string unversioned = """{ "entity": { "projectId": 1 } }""";

            Assert.True(Matches(unversioned, "version", "Equal", "None"));
            Assert.True(Matches(unversioned, "version", "Equal", ""));
            Assert.False(Matches(unversioned, "version", "NotEqual", ""));
            Assert.False(Matches(unversioned, "version", "Equal", "1.0"));
            // Setting fixedInVersionId is enough for the version to differ from None.
            Assert.True(Matches("""{ "entity": { "projectId": 1, "fixedInVersionId": 1 } }""", "version", "NotEqual", "None"));
        }

        [Fact]
        public void IdListsTakeTheActingUserForMe()
        {
            const string assigned = """{ "entity": { "projectId": 1, "resources": [ 2 ], "components": [ 1 ] } }""";
            const string unassigned = """{ "entity": { "projectId": 1 } }""";

            // -3 resolves to the acting user, so it matches resource 2 for user 2 but not for user
            // 1.
            Assert.True(Matches(assigned, "resource", "Equal", "-3", userId: 2));
            Assert.False(Matches(assigned, "resource", "Equal", "-3", userId: 1));
            // For user 1 the list becomes 1 and 3, and neither is in resources [2], so NotEqual
            // holds.
            Assert.True(Matches(assigned, "resource", "NotEqual", "-3|3", userId: 1));
            Assert.False(Matches(assigned, "resource", "NotEqual", "2"));
            // An issue with no resources equals an empty value and is not-equal to any id.
            Assert.True(Matches(unassigned, "resource", "Equal", ""));
            Assert.True(Matches(unassigned, "resource", "NotEqual", "2"));
            Assert.False(Matches(unassigned, "resource", "NotEqual", ""));
            Assert.True(Matches(assigned, "component", "Equal", "Web"));
            // The default user 0 plus 7 does not match an issue with no reporter.
            Assert.False(Matches(unassigned, "reportedby", "Equal", "-3|7"));
            Assert.True(Matches("""{ "entity": { "projectId": 1, "reportedBy": 3 } }""", "reportedby", "Equal", "-3", userId: 3));
        }

        [Fact]
        public void UsersMatchByTheirGroupsAndOrganizations()
        {
            const string issue = """{ "entity": { "projectId": 1 } }""";
            // Replaces the cached organizations with one, id 4, whose only member is user 1.
            GeminiApp.Cache().Organizations.Items = Gemini.Json<List<Organization>>("""[{ "id": 4, "name": "Customer", "members": [ { "userId": 1 } ] }]""");

            // The user field tests the acting user, so the same value matches user 3 and not user
            // 1.
            Assert.True(Matches(issue, "user", "Equal", "5", userId: 3));
            Assert.False(Matches(issue, "user", "Equal", "5", userId: 1));
            Assert.True(Matches(issue, "user", "Equal", "1"));
            Assert.True(Matches(issue, "organization", "Equal", "4", userId: 1));
            Assert.False(Matches(issue, "organization", "Equal", "4", userId: 2));
            // User 0 is not in organization 4, so NotEqual holds.
            Assert.True(Matches(issue, "organization", "NotEqual", "4"));
        }

        [Fact]
        public void NumbersAndDatesCompareByOperator()
        {
            // Estimate is 1 hour 30, which the asserts read as 90 minutes; one comment is marked
            // Email and one has no originator.
            var issue = Gemini.Issue("""
                { "entity": { "projectId": 1, "estimatedHours": 1, "estimatedMinutes": 30, "startDate": "2026-03-01T00:00:00", "created": "2026-02-01T15:30:00" },
                  "comments": [ { "entity": { "originatorType": "Email" } }, { "entity": { } } ],
                  "customFields": [ { "name": "Size", "type": "N", "entity": { "customFieldId": 2, "numericData": 2.5 } },
                                    { "name": "Due", "type": "D", "entity": { "customFieldId": 3, "dateData": "2026-05-01T00:00:00" } } ] }
                """);

            // 90 >= 90 holds, while 90 > 90 does not.
            Assert.True(Matches(issue, "estimatedtime", "GreaterThanOrEqual", "90"));
            Assert.False(Matches(issue, "estimatedtime", "GreaterThan", "90"));
            // Only the Email comment is counted, so the count is 1.
            Assert.True(Matches(issue, "emailscount", "Equal", "1"));
            Assert.True(Matches(issue, "cf_Size", "LessThan", "3"));
            Assert.False(Matches(issue, "cf_Size", "NotEqual", "2.5"));
            // The start date falls a day before the value, so LessThan holds.
            Assert.True(Matches(issue, "startdate", "LessThan", "2026-03-02"));
            // The issue has no due date, so even GreaterThan an early date is false.
            Assert.False(Matches(issue, "duedate", "GreaterThan", "2026-01-01"));
            // The created time has a time of day, yet it equals the bare date, so the time is not
            // compared.
            Assert.True(Matches(issue, "createddate", "Equal", "2026-02-01"));
            Assert.True(Matches(issue, "cf_Due", "GreaterThanOrEqual", "2026-05-01"));
            // Colours is not among this issue's custom fields, so Equal fails.
            Assert.False(Matches(issue, "cf_Colours", "Equal", "Red"));
        }

        [Fact]
        public void TextContainsIgnoringCaseAndOrders()
        {
            const string issue = """{ "entity": { "projectId": 1, "title": "Login page broken", "description": "" } }""";

            // Equal on text behaves as a case-insensitive contains: LOGIN is found in the title.
            Assert.True(Matches(issue, "title", "Equal", "LOGIN"));
            Assert.False(Matches(issue, "title", "Contains", "logout"));
            // NotEqual fails whenever the text is found.
            Assert.False(Matches(issue, "title", "NotEqual", "page"));
            Assert.True(Matches(issue, "title", "NotEqual", "logout"));
            // Ordering compares the whole title with the value: it sorts after Apple.
            Assert.True(Matches(issue, "title", "GreaterThan", "Apple"));
            Assert.False(Matches(issue, "title", "LessThanOrEqual", "Apple"));
            // An empty description equals an empty value and is never not-equal to it.
            Assert.True(Matches(issue, "description", "Equal", ""));
            Assert.False(Matches(issue, "description", "NotEqual", ""));
        }

        [Fact]
        public void YesNoAndListCustomFields()
        {
            const string issue = """
                { "entity": { "projectId": 1 }, "isInSLA": true,
                  "customFields": [ { "name": "Paid", "type": "Y", "entity": { "customFieldId": 4, "data": "1" } },
                                    { "name": "Colours", "type": "L", "entity": { "customFieldId": 5, "data": "Red|Blue|" } } ] }
                """;

            // For the SLA flag, true and 1 are treated as the same value.
            Assert.True(Matches(issue, "insla", "Equal", "true"));
            Assert.False(Matches(issue, "insla", "NotEqual", "1"));
            // The yes/no field stores 1, which equals true and not 0.
            Assert.True(Matches(issue, "cf_Paid", "Equal", "true"));
            Assert.False(Matches(issue, "cf_Paid", "Equal", "0"));
            // Listed items are split on pipes, trailing pipe included; Equal needs one whole item,
            // here Blue.
            Assert.True(Matches(issue, "cf_Colours", "Equal", "Green|Blue"));
            Assert.False(Matches(issue, "cf_Colours", "Equal", "Blu"));
            // Contains matches part of an item, so Blu is found in Blue.
            Assert.True(Matches(issue, "cf_Colours", "Contains", "Blu"));
            Assert.False(Matches(issue, "cf_Colours", "NotEqual", "Blue"));
            // A single stored item is compared the same way as a list.
            Assert.True(Matches("""{ "entity": { "projectId": 1 }, "customFields": [ { "name": "Colours", "type": "L", "entity": { "customFieldId": 5, "data": "Red" } } ] }""", "cf_Colours", "NotEqual", "Green"));
            Assert.False(Matches("""{ "entity": { "projectId": 1 }, "customFields": [ { "name": "Colours", "type": "L", "entity": { "customFieldId": 5, "data": "Red" } } ] }""", "cf_Colours", "NotEqual", "Red"));
        }

        [Fact]
        public void SLATimesAndExcessOrRemainingTime()
        {
            const string inSLA = """{ "entity": { "projectId": 1, "slaId": 1 }, "isInSLA": true, "slaTimeLeftMinutes": 30, "slaTimePassedMinutes": 450 }""";
            const string excess = """{ "entity": { "projectId": 1 }, "isExcessTime": true, "excessTimeOrTimeLeftMinutes": 45 }""";
            const string remaining = """{ "entity": { "projectId": 1 }, "excessTimeOrTimeLeftMinutes": 45 }""";

            // 30 minutes left is below 1:00, so 1:00 is read as an hour.
            Assert.True(Matches(inSLA, "slatimeleft", "LessThan", "1:00"));
            // Without isInSLA, 30 minutes still fails LessThan 60.
            Assert.False(Matches("""{ "entity": { "projectId": 1, "slaId": 1 }, "slaTimeLeftMinutes": 30 }""", "slatimeleft", "LessThan", "60"));
            // 450 minutes passed is above 7:00, that is 420 minutes.
            Assert.True(Matches(inSLA, "slatimepassed", "GreaterThan", "7:00"));
            // Without an slaId the rule fails even though isInSLA is set.
            Assert.False(Matches("""{ "entity": { "projectId": 1 }, "isInSLA": true, "slaTimePassedMinutes": 450 }""", "slatimepassed", "GreaterThan", "60"));
            Assert.True(Matches(inSLA, "sla", "Equal", "Standard"));
            // The one minute count is read as excess time only when isExcessTime is set; otherwise
            // it is remaining time.
            Assert.True(Matches(excess, "excesstime", "GreaterThan", "30"));
            Assert.False(Matches(remaining, "excesstime", "GreaterThan", "30"));
            Assert.True(Matches(remaining, "remainingtime", "Equal", "45"));
            Assert.False(Matches(excess, "remainingtime", "Equal", "45"));
        }

        [Fact]
        public void LoggedTimeAsMinutesOrAPercentOfTheEstimate()
        {
            // 120 minutes estimated and 90 logged, so 75% has been logged.
            const string issue = """{ "entity": { "projectId": 1, "estimatedHours": 2, "loggedHours": 1, "loggedMinutes": 30 } }""";

            // 75% >= 75% holds; > does not.
            Assert.True(Matches(issue, "loggedtime", "GreaterThanOrEqual", "75%"));
            Assert.False(Matches(issue, "loggedtime", "GreaterThan", "75%"));
            // Without a percent sign the value is minutes: 90 < 100.
            Assert.True(Matches(issue, "loggedtime", "LessThan", "100"));
        }

        [Fact]
        public void SourcesStatesAndProjects()
        {
            var issue = Gemini.Issue("""{ "entity": { "projectId": 1, "reportedBy": 2, "originatorType": "Email" } }""");
            var comment = Gemini.Json<IssueComment>("""{ "userId": 3, "originatorType": "None" }""");
            // Adds a combo custom field with one lookup entry to the cached custom fields, which
            // the source rule then refers to by its name.
            GeminiApp.Cache().CustomFields.Items.Add(Gemini.Json<CustomField>("""{ "id": 9, "name": "Inboxes", "type": "C", "isCombo": true, "lookupData": [ { "key": "1", "value": "bob@" } ] }"""));

            Assert.True(Matches(issue, "sourcetype", "Equal", "Email"));
            Assert.False(Matches(issue, "sourcetype", "NotEqual", "Email"));
            // Source matches the combo's name while the issue has no originator data.
            Assert.True(Matches(issue, "source", "Equal", "Inboxes"));
            // Changes the shared issue object, so every later assert sees this originator data.
            issue.Entity.OriginatorData = "dana@customer.example";
            // The issue's originator data is not among the field's lookup values, so the match
            // fails.
            Assert.False(Matches(issue, "source", "Equal", "Inboxes"));
            // Comment fields read the passed comment; with no comment they are false.
            Assert.True(Matches(issue, "commentsourcetype", "Equal", "None", comment));
            Assert.False(Matches(issue, "commentsourcetype", "Equal", "None"));
            Assert.False(Matches(issue, "commentsource", "Equal", "Inboxes", comment));
            // With no comment, Contains with an empty value is still false.
            Assert.False(Matches(issue, "comment", "Contains", ""));
            // No comment was passed, so commented equals false.
            Assert.True(Matches(issue, "commented", "Equal", "false"));
            // The created flag picks Created over Updated.
            Assert.True(Matches(issue, "issue", "Equal", "Created", created: true));
            Assert.False(Matches(issue, "issue", "Equal", "Updated", created: true));

            // The collection initializer adds project 2 to the rule, while the issue is in project
            // 1.
            var rule = new RuleCompiler().Compile(new RulesActions(), new Rule { Field = "title", Operator = "Equal", Value = "", ProjectId = { 2 } }, new IssuesFilter());
            // Runs with no comment and no user, and the run is expected to give false.
            Assert.False(new RuleRunner().Run(new List<CompiledRule> { rule }, issue, null, null, false, false, out _));
        }
    }
}
