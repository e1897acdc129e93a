/*
 * Runs the configured rules and actions when issues are created, updated or commented on, once
 * before the change is saved and once after. Each event handler passes a predicate that picks
 * rules flagged for that event to the Process overload that returns the issue. That overload takes
 * the compiled list from AppCache and runs it in three passes: SLA entry rules, then SLA pause,
 * resume and stop rules, then rules tied to no SLA. The inner Process evaluates each rule and
 * fires its actions. A static map carries rule matches from the before phase to the after phase,
 * and an instance map hands a pending comment from BeforeComment to the next before-create or
 * before-update run for that issue.
 */
using Countersoft.Gemini.Extensibility.Apps;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini;
using Countersoft.Foundation.Commons.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using SLA.Models;
using System.Collections.Concurrent;
using Countersoft.Gemini.Extensibility;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Commons.Dto;
using SLA.Helpers;
using Action = Countersoft.Gemini.Commons.Entity.SLA.Action;
using LogService = Countersoft.Gemini.Extensibility.LogService;

namespace SLA
{
    [AppName("SLA")]
    [AppDescription("Rules, Actions and SLA")]
    [AppGuid(AppConstants.AppId)]
    [AppKey("SLA")]
    [AppType(AppTypeEnum.Events)]
    public class EventListener : AbstractIssueListener
    {
        /// <summary>
        /// Rules matched in a before phase, keyed by issue Id and rule Id joined with an
        /// underscore, so issue 42 with rule 7 gives "42_7". The matching after phase treats a
        /// present key as a match without re-evaluating the rule, then removes the key.
        /// </summary>
        static ConcurrentDictionary<string, int> afterRules = new ConcurrentDictionary<string, int>();

        static void Log(CompiledRulesActions rule, string log)
        {
            // Writes only when there is text to log and scheduler debug mode is on.
            if (log.HasValue() && GeminiApp.Config.SchedulerDebugMode)
            {
                LogService.Logger.LogDebug("Rules & Actions", string.Format("RULE: {0} ({1}) - {2}", rule.RulesActions.Name, rule.RulesActions.Id, log));
            }
        }

        /// <summary>
        /// Evaluates each enabled rule in all that passes predicate, in list order, and invokes its
        /// compiled actions when it matches. The after flag selects the after phase. checkExecuted
        /// decides whether StopProcessing needs an action to have returned true before it ends the
        /// loop.
        /// </summary>
        static void Process(IssueDtoEventArgs args, bool issueCreated, Predicate<CompiledRulesActions> predicate, bool after, List<CompiledRulesActions> all, IssueComment comment, bool checkExecuted = true)
        {
            // now check all the other rules
            var runner = new RuleRunner();

            foreach (var rule in all.FindAll(predicate))
            {
                if (rule.RulesActions.Enabled)
                {
                    string logging = string.Empty;

                    var key = args.Issue.Id + "_" + rule.RulesActions.Id;

                    // In the after phase, a key left by the before phase short-circuits the ||.
                    // The runner is then not called and logging stays empty for that rule.
                    if (((after && afterRules.ContainsKey(key)) || runner.Run(rule.CompiledRules, args.Issue, comment, args.User, issueCreated, GeminiApp.Config.SchedulerDebugMode, out logging)))
                    {
                        if (!after)
                        {
                            // The before phase records the match so the after phase fires the rule
                            // even if the rule's conditions would no longer pass on the saved
                            // issue.
                            if (!afterRules.ContainsKey(key))
                            {
                                afterRules[key] = rule.RulesActions.Id;
                            }
                        }
                        else if (afterRules.ContainsKey(key))
                        {
                            int remove;
                            // The key is consumed once, so a later update must match again on its
                            // own.
                            afterRules.TryRemove(key, out remove);
                        }

                        bool executed = false;

                        IssueWidgetData<IssueRuleActionData> acts = null;
                        
                        // One-time rules are only tracked in the after phase; in the before phase
                        // their actions run every time the rule matches.
                        if (after && rule.RulesActions.OneTimeAction)
                        {
                            // this is a one time rule - has it fired already?
                            acts = args.Context.IssueWidgetStore.Get<IssueRuleActionData>(args.Issue.Entity.Id, AppConstants.AppId, AppConstants.ControlId);

                            // The issue's stored record lists each rule Id whose actions already
                            // ran on that issue.
                            if ((acts != null) && (acts.Value != null) && acts.Value.ActionsFired.Contains(rule.RulesActions.Id))
                            {
                                if (GeminiApp.Config.SchedulerDebugMode)
                                {
                                    logging +=  Environment.NewLine + "Action didn't fire as it was already fired for this item and rule";

                                    Log(rule, logging);
                                }
                                
                                // this has been fired already so don't do again
                                continue;
                            }
                        }

                        // Actions run in order, and a true return from any of them marks the rule
                        // as executed.
                        foreach (var action in rule.CompiledActions)
                        {
                            if ((action.Action.Type == Action.ActionType.Notification) && !after)
                            {
                                // ignore notification for before events
                                continue;
                            }

                            if (after && (action.Action.Type == Action.ActionType.Veto))
                            {
                                // ignore veto for after events
                                continue;
                            }

                            try
                            {
                                if (GeminiApp.Config.SchedulerDebugMode)
                                {
                                    logging +=  Environment.NewLine + string.Format("Action {0} fired on {1}", action.Action.Type, action.Action.Parameters.ToDelimited(","));
                                }

                                // Logged before the action is invoked, so the entry appears even
                                // when the action throws.
                                Log(rule, logging);

                                if (action.Func.Invoke(args, action.Action.Parameters))
                                {
                                    executed = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing action is logged and the remaining actions still run.
                                GeminiApp.LogException(ex, false, "Rules and Actions error");
                            }
                        }
                        
                        // The rule Id is recorded whether or not any action returned true. A rule
                        // that reaches this point was not already listed, so no Id is added twice.
                        if (after && rule.RulesActions.OneTimeAction)
                        {
                            if ((acts == null) || (acts.Value == null))
                            {
                                // On the first one-time firing for this issue, a new record is
                                // created under the app and control Ids.
                                acts = new IssueWidgetData<IssueRuleActionData>();
                                acts.IssueId = args.Issue.Id;
                                acts.AppId = AppConstants.AppId;
                                acts.ControlId = AppConstants.ControlId;
                                acts.Value = new IssueRuleActionData();
                            }

                            acts.Value.ActionsFired.Add(rule.RulesActions.Id);

                            args.Context.IssueWidgetStore.Save<IssueRuleActionData>(acts);
                        }

                        // optional - break out of rule processing at this point
                        if (rule.RulesActions.StopProcessing)
                        {
                            // With checkExecuted set, the loop ends only if an action returned
                            // true; without it, any match ends the loop. Either way only this
                            // list's loop ends, and the caller still runs its later passes.
                            if (checkExecuted)
                            {
                                if (executed)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    Log(rule, logging);
                }
            }
        }

        /// <summary>
        /// Runs the three passes for one event and returns args.Issue. The after flag defaults to
        /// the before phase, and comment defaults to none.
        /// </summary>
        static IssueDto Process(IssueDtoEventArgs args, bool issueCreated, Predicate<CompiledRulesActions> predicate, bool after = false, IssueComment comment = null)
        {
            var all = AppCache.Instance.GetRulesAndActions();

            var runner = new RuleRunner();

            // Each group is ordered by Sequence; rules linked to an SLA carry their SLA's Sequence
            // from AppCache.
            var nonSLA = all.FindAll((c) => { return c.RulesActions.SLAId.HasValue == false; }).OrderBy((r) => { return r.RulesActions.Sequence; }).ToList();
            var sla = all.FindAll((c) => { return c.RulesActions.SLAId.HasValue == true; }).OrderBy((r) => { return r.RulesActions.Sequence; }).ToList();

            var slaAndNonSLA = new List<CompiledRulesActions>(sla);
            slaAndNonSLA.AddRange(nonSLA);

            var toProcess = new List<CompiledRulesActions>();

            // Entry rules are gathered in the order of AppCache.SLAs, not by rule Sequence. An SLA
            // whose EntryRules is null or 0 adds nothing, and an Id that matches no SLA-linked
            // rule is skipped.
            foreach (var temp in AppCache.Instance.SLAs)
            {
                if (temp.EntryRules.GetValueOrDefault() != 0)
                {
                    var entry = sla.Find((r) => { return r.RulesActions.Id == temp.EntryRules.Value; });

                    if (entry != null)
                    {
                        // This renames the shared cached entry, so log lines for it show the SLA's
                        // name.
                        entry.RulesActions.Name = "SLA - " + temp.Name;
                        toProcess.Add(entry);
                    }
                }
            }

            // checkExecuted is false here, so a matching entry rule with StopProcessing ends the
            // entry pass even when no action ran.
            Process(args, issueCreated, predicate, after, toProcess, comment, false);

            toProcess.Clear();

            // For each SLA in turn, its pause, resume and stop rules are added in that order.
            foreach (var temp in AppCache.Instance.SLAs)
            {
                if (temp.PauseRules.GetValueOrDefault() != 0)
                {
                    var entry2 = sla.Find((r) => { return r.RulesActions.Id == temp.PauseRules.Value; });

                    if (entry2 != null)
                    {
                        entry2.RulesActions.Name = "SLA - " + temp.Name;
                        toProcess.Add(entry2);
                    }
                }

                if (temp.ResumeRules.GetValueOrDefault() != 0)
                {
                    var entry2 = sla.Find((r) => { return r.RulesActions.Id == temp.ResumeRules.Value; });

                    if (entry2 != null)
                    {
                        entry2.RulesActions.Name = "SLA - " + temp.Name;
                        toProcess.Add(entry2);
                    }
                }

                if (temp.StopRules.GetValueOrDefault() != 0)
                {
                    var entry2 = sla.Find((r) => { return r.RulesActions.Id == temp.StopRules.Value; });

                    if (entry2 != null)
                    {
                        entry2.RulesActions.Name = "SLA - " + temp.Name;
                        toProcess.Add(entry2);
                    }
                }
            }

            Process(args, issueCreated, predicate, after, toProcess, comment);
            // Rules with no SLA run last. Each pass filters by predicate and applies
            // StopProcessing on its own.
            Process(args, issueCreated, predicate, after, nonSLA, comment);

            return args.Issue;
        }

        /// <summary>
        /// The comment seen by BeforeComment, keyed by issue Id. It waits for the next
        /// before-create or before-update run on that issue, which removes it and passes it to the
        /// rules.
        /// </summary>
        ConcurrentDictionary<int, IssueComment> comments = new  ConcurrentDictionary<int, IssueComment>();

        public override IssueDto BeforeCreateFull(IssueDtoEventArgs args)
        {
            IssueComment temp = null;

            if (comments.ContainsKey(args.Issue.Id))
            {
                comments.TryRemove(args.Issue.Id, out temp);
            }

            // issueCreated is true only for the create events.
            Process(args, true, (p) =>
            {
                return p.RulesActions.OnBeforeCreate;
            }, false, temp);

            return args.Issue;
        }

        public override IssueDto BeforeUpdateFull(IssueDtoEventArgs args)
        {
            IssueComment temp = null;

            if (comments.ContainsKey(args.Issue.Id))
            {
                comments.TryRemove(args.Issue.Id, out temp);
            }

            Process(args, false, (p) =>
            {
                return p.RulesActions.OnBeforeUpdate;
            }, false, temp);

            return args.Issue;
        }

        public override void  AfterCreateFull(IssueDtoEventArgs args)
        {
            Process(args, true, (p) =>
            {
                return p.RulesActions.OnAfterCreate;
            }, true);
        }

        public override void AfterUpdateFull(IssueDtoEventArgs args)
        {
            Process(args, false, (p) =>
            {
                return p.RulesActions.OnAfterUpdate;
            }, true);
        }

        public override IssueComment BeforeComment(IssueCommentEventArgs args)
        {
            if (comments.ContainsKey(args.Entity.IssueId))
            {
                IssueComment existing;
                comments.TryRemove(args.Entity.IssueId, out existing);
            }

            // Stored before processing so that a following before-create or before-update on this
            // issue picks the comment up.
            comments[args.Entity.IssueId] = args.Entity;
            
            // Comment events reuse the create flags with issueCreated set to false: OnBeforeCreate
            // rules run with the comment passed in.
            Process(new IssueDtoEventArgs(args.Context, args.User, args.Issue), false, (p) =>
            {
                return p.RulesActions.OnBeforeCreate;
            }, false, args.Entity);

            return args.Entity;
        }
    
        public override void AfterComment(IssueCommentEventArgs args)
        {
            // This is the after phase for the comment, using OnAfterCreate rules. The stored
            // comment is not removed here.
            Process(new IssueDtoEventArgs(args.Context, args.User, args.Issue), false, (p) =>
            {
                return p.RulesActions.OnAfterCreate;
            }, true, args.Entity);

            base.AfterComment(args);
        }
    }
}
