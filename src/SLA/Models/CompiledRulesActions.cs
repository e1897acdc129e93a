/*
 * Bundles one stored rule set with its compiled conditions, its compiled actions and the filter
 * the timer job uses to choose candidate issues; the constructor starts all three empty.
 */
using System.Collections.Generic;

using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;

namespace SLA.Models
{
    public class CompiledRulesActions
    {
        public RulesActions RulesActions { get; set; }
        public List<CompiledRule> CompiledRules { get; set; }
        public List<CompiledAction> CompiledActions { get; set; }
        public IssuesFilter Filter { get; set; }

        public CompiledRulesActions()
        {
            CompiledRules = new List<CompiledRule>();
            CompiledActions = new List<CompiledAction>();
            Filter = new IssuesFilter();
        }
    }
}
