/*
 * Pairs a stored SLA action with a delegate that applies it using the action's parameter strings
 * and reports whether the issue changed.
 */
using System;

using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Extensibility.Events;

namespace SLA.Models
{
    public class CompiledAction
    {
        public Countersoft.Gemini.Commons.Entity.SLA.Action Action;

        public Func<IssueDtoEventArgs, System.Collections.Generic.List<string>, bool> Func { get; set; }
    }
}
