/*
 * Per-issue list of rule-set ids whose one-time actions have already fired.
 */
using System.Collections.Generic;

namespace SLA.Models
{
    public class IssueRuleActionData
    {
        public List<int> ActionsFired { get; set; }
        public IssueRuleActionData()
        {
            ActionsFired = new List<int>();
        }
    }
}
