/*
 * Turns each stored action into a CompiledAction that pairs it with the helper method that carries
 * it out. The helper is chosen once by action type, so events only invoke the delegate.
 * EventListener calls the delegate with the event arguments and the action's parameters, and
 * counts a true result as executed. Field actions name their target field in the first parameter;
 * every other listed type maps straight to one helper.
 */
using Countersoft.Gemini.Commons.Entity.SLA;
using SLA.Models;
using System;
using Action = Countersoft.Gemini.Commons.Entity.SLA.Action;

namespace SLA.Helpers
{
    public class ActionCompiler
    {
        /// <summary>
        /// Returns a new CompiledAction that holds the same Action object it was given.
        /// </summary>
        public CompiledAction Compile(Action action)
        {
            var compiled = new CompiledAction();
            
            compiled.Action = action;

            // A type not listed in this switch leaves no delegate assigned.
            switch (action.Type)
            {
                case Action.ActionType.Notification:
                    // EventListener skips notifications in the before phase, so this helper runs
                    // only after a change.
                    compiled.Func = EmailHelper.Email;
                    break;
                // Field actions need at least one parameter. The first is compared
                // case-insensitively under the invariant culture, so "status" and "STATUS" both
                // select Status.
                case Action.ActionType.Field:
                    //Status, Resolution, Type, Priority, Severity, Resource, Followers, StartDate, DueDate,  SLAId, PercentComplete
                    if (action.Parameters[0].Equals("Status", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Status;   
                    }
                    else if (action.Parameters[0].Equals("Resolution", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Resolution;  
                    }
                    else if (action.Parameters[0].Equals("Type", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Type;
                    }
                    else if (action.Parameters[0].Equals("Priority", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Priority;
                    }
                    else if (action.Parameters[0].Equals("Severity", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Severity;
                    }
                    else if (action.Parameters[0].Equals("Resource", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Resource;
                    }
                    else if (action.Parameters[0].Equals("Followers", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Followers;
                    }
                    else if (action.Parameters[0].Equals("StartDate", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.StartDate;
                    }
                    else if (action.Parameters[0].Equals("DueDate", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.DueDate;
                    }
                    else if (action.Parameters[0].Equals("SLA", StringComparison.InvariantCultureIgnoreCase) || action.Parameters[0].Equals("SLAId", StringComparison.InvariantCultureIgnoreCase) )
                    {
                        // Both "SLA" and "SLAId" select this same helper.
                        compiled.Func = IssueFieldsHelper.SLAId; 
                    }
                    else if (action.Parameters[0].Equals("PercentComplete", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.PercentComplete;   
                    }
                    else if (action.Parameters[0].Equals("Component", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Component;
                    }
                    else if (action.Parameters[0].Equals("Version", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiled.Func = IssueFieldsHelper.Version;
                    }
                    // A field name that matches none of the checks falls through with no delegate
                    // assigned.
                    break;
                case Action.ActionType.CustomField:
                    compiled.Func = IssueFieldsHelper.CustomField;
                    break;
                case Action.ActionType.SwitchSLA:
                    compiled.Func = IssueFieldsHelper.SwitchSLA;
                    break;
                case Action.ActionType.PauseClock:
                    compiled.Func = IssueFieldsHelper.PauseClock;
                    break;
                case Action.ActionType.StopClock:
                    compiled.Func = IssueFieldsHelper.StopClock;
                    break;
                case Action.ActionType.ResumeClock:
                    compiled.Func = IssueFieldsHelper.ResumeClock;
                    break;
                case Action.ActionType.ResetClock:
                    compiled.Func = IssueFieldsHelper.ResetClock;
                    break;
                case Action.ActionType.Veto:
                    // EventListener skips Veto in the after phase, so it only acts before a change
                    // is saved.
                    compiled.Func = ActionHelper.Veto;
                    break;
            }

            return compiled;
        }
    }
}
