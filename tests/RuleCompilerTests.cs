/*
 * Compiles single rules with RuleCompiler.Compile and checks the resolved values RuleRunner
 * compares. Every Compile call in a test writes into the same IssuesFilter field, so the filter
 * assertions reflect all the rules compiled earlier in that test. The constructor loads the host,
 * adds label 8 "Customers" to project 1, and adds group 1 "Everyone".
 */
using System;
using System.Linq;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Commons.Entity.SLA;
using SLA.Helpers;
using SLA.Models;
using Xunit;

namespace SLA.Tests
{
    // Rule values resolved to what RuleRunner compares, and the search filter they fill.
    public class RuleCompilerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with an empty filter.
        /// </summary>
        readonly IssuesFilter _filter = new IssuesFilter();

        public RuleCompilerTests()
        {
            Gemini.Host().Load();
            GeminiApp.Cache().ProjectLabels.Items.Add(new ProjectLabel { Id = 8, Name = "Customers" });
            GeminiApp.Cache().Projects.Get(1).LabelId = 8;
            GeminiApp.Cache().ProjectGroups.Items.Add(new ProjectGroup { Id = 1, Name = "Everyone" });
        }

        CompiledRule Compile(string field, string value, string op = "Equal")
        {
            return new RuleCompiler().Compile(new RulesActions { Id = 3, Name = "set" }, new Rule { Field = field, Operator = op, Value = value }, _filter);
        }

        [Fact]
        public void LabelsAndNamesResolveToIdsAndUnknownOnesAreDropped()
        {
            // Names are trimmed and matched case-insensitively, and the unknown "Story" is
            // dropped. The order given is kept: Task 2, then Bug 1.
            Assert.Equal(new[] { 2, 1 }, Compile("type", "Task| bug |Story").IntValues);
            // A NotEqual rule still resolves its ids but leaves the filter untouched, which is why
            // Priorities stays null.
            Assert.Equal(new[] { 2 }, Compile("priority", "high", "NotEqual").IntValues);
            Assert.Equal(new[] { 2 }, Compile("severity", "Major").IntValues);
            Assert.Equal(new[] { 1 }, Compile("resolution", "Unresolved").IntValues);
            Assert.Equal(new[] { 1 }, Compile("component", "Web|App").IntValues);
            // For versions, "none" resolves to 0.
            Assert.Equal(new[] { 0, 1 }, Compile("version", "none|1.0").IntValues);
            // A project label resolves to its own id, while the filter receives the ids of
            // projects carrying that label.
            Assert.Equal(new[] { 8 }, Compile("projectlabel", "Customers").IntValues);
            Assert.Equal(new[] { 5, 1 }, Compile("visibilitygroups", "Support Team|Everyone").IntValues);
            Assert.Equal(new[] { 1 }, Compile("sla", "Standard").IntValues);
            // Placeholders -3 and 0 are kept, and the repeated -3 is removed from the values. The
            // filter still gets the raw text.
            Assert.Equal(new[] { -3, 0, 4 }, Compile("resource", "-3|0|4|-3").IntValues);
            Assert.Equal(new[] { 90 }, Compile("slatimepassed", "1:30").IntValues);
            Assert.Equal(new[] { 45 }, Compile("slatimeleft", "45").IntValues);
            // Comma-separated values are accepted, and here the duplicate 5 is kept.
            Assert.Equal(new[] { 5, 5 }, Compile("excesstime", "5,5").IntValues);

            Assert.Equal("2|1", _filter.Types);
            Assert.Null(_filter.Priorities);
            Assert.Equal("1", _filter.Components);
            Assert.Equal("0|1", _filter.Versions);
            Assert.Equal("1", _filter.Projects);
            Assert.Equal("5|1", _filter.Visibility);
            Assert.Equal("-3|0|4|-3", _filter.Resources);
            Assert.True(_filter.OnlySLAItems);
        }

        [Fact]
        public void DatesAndSourcesFillTheFilter()
        {
            // LessThan fills only the final due date. An empty date becomes DateTime.MinValue and
            // leaves the created bounds empty.
            Assert.Equal(new DateTime(2026, 4, 1), Compile("duedate", "2026-04-01", "LessThan").DateValues.Single());
            Assert.Equal(DateTime.MinValue, Compile("createddate", "", "GreaterThan").DateValues.Single());
            // An Equal date sets both revised bounds to the same day.
            Compile("reviseddate", "2026-04-02");
            // Only the first known source type, Email, reaches the filter.
            Compile("sourcetype", "email|none");
            Compile("reportedby", "2,3");

            Assert.Equal((string.Empty, "2026-04-01"), (_filter.InitialDueDate, _filter.FinalDueDate));
            Assert.Equal((string.Empty, string.Empty), (_filter.CreatedAfter, _filter.CreatedBefore));
            Assert.Equal(("2026-04-02", "2026-04-02"), (_filter.RevisedAfter, _filter.RevisedBefore));
            Assert.Equal(IssueOriginatorType.Email, _filter.SourceType);
            Assert.Equal(new[] { 2, 3 }, _filter.ReportedBy);
        }

        [Fact]
        public void CustomFieldsCompileByTheirType()
        {
            Assert.Equal("a@b.example", Compile("cf_Customer Email", "a@b.example").StringValues.Single());
            // Custom field names match case-insensitively, so "cf_due" finds the "Due" date field.
            Assert.Equal(new DateTime(2026, 5, 1), Compile("cf_due", "2026-05-01").DateValues.Single());
            Assert.Equal(2.5, Compile("cf_Size", "2.5").NumericValues.Single());
            Assert.Equal(new[] { "Red", "Blue" }, Compile("cf_Colours", "Red|Blue").StringValues);
            // An unknown custom field still compiles, with no type and no values, and adds no
            // filter entry.
            var unknown = Compile("cf_Nope", "x");
            Assert.True(unknown.IsCustomField);
            Assert.Null(unknown.CustomFieldType);
            Assert.Empty(unknown.StringValues);
            // This NotEqual rule adds nothing to the filter, so the list below holds only the four
            // Equal rules, in the order they were compiled.
            Compile("cf_Paid", "1", "NotEqual");

            Assert.Equal(new[] { ("1|", "a@b.example"), ("3|", "2026-05-01|2026-05-01"), ("2|", "2.5|3.5"), ("5|", "Red|Blue") },
                _filter.CustomFieldsAcrossTemplates.Select(p => (p.Key, p.Value)));
        }
    }
}
