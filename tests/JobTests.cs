using Xunit;

namespace SLA.Tests
{
    // One test a job, each through the listener or the timer as Gemini calls them.
    public class JobTests
    {
        [Fact]
        public void BeforeUpdateSetsPriorityOfAnIssueWhoseStatusMatches()
        {
            Gemini.Host("""
                [{ "id": 1, "enabled": true, "onBeforeUpdate": true,
                   "rules": [ { "field": "status", "operator": "Equal", "value": "In Progress" }, { "field": "issue", "operator": "Equal", "value": "Updated" } ],
                   "actions": [ { "type": "Field", "parameters": [ "Priority", "High" ] } ] }]
                """).Load();
            var matching = Gemini.Issue("""{ "entity": { "id": 7, "projectId": 1, "statusId": 2, "priorityId": 1 } }""");
            var other = Gemini.Issue("""{ "entity": { "id": 8, "projectId": 1, "statusId": 1, "priorityId": 1 } }""");

            new EventListener().BeforeUpdateFull(Gemini.Args(matching));
            new EventListener().BeforeUpdateFull(Gemini.Args(other));

            Assert.Equal(2, matching.Entity.PriorityId);
            Assert.Equal(1, other.Entity.PriorityId);
        }
    }
}
