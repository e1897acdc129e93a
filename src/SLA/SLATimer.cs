/*
 * Runs as a scheduled timer job in two passes. First it puts each open SLA issue into a status
 * band from its minutes left, saving only issues whose band changed. After a twenty-second pause
 * it walks the cached rule sets that are enabled and run on the timer, tests each filtered issue
 * with RuleRunner, and invokes the compiled actions, saving the issue if any action reports an
 * update. A one-time rule set records its id per issue in the widget store so it fires only once
 * for that issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Contracts;
using Countersoft.Gemini.Contracts.Business;
using Countersoft.Gemini.Extensibility.Apps;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Extensibility.LogService;
using Countersoft.Gemini.Infrastructure.Managers;
using Countersoft.Gemini.Infrastructure.TimerJobs;

using SLA.Helpers;
using SLA.Models;

using GeminiApp = Countersoft.Gemini.GeminiApp;

namespace SLA
{
    [AppType(AppTypeEnum.Other), AppGuid(AppConstants.AppId), AppName("SLA"), AppDescription("Rules, Actions and SLA")]
    public class SLATimer : TimerJob
    {
        /// <summary>
        /// Returns true after both passes; nothing in this method catches exceptions from the issue
        /// manager, the runner or the actions.
        /// </summary>
        public override bool Run(IssueManager issueManager)
        {
            #region SLA Notification

            // Open items only, limited to those that carry an SLA.
            IssuesFilter filter = new IssuesFilter();
            filter.IncludeClosed = false;
            filter.OnlySLAItems = true;

            List<IssueDto> issues = issueManager.GetFiltered(filter);

            foreach (IssueDto i in issues)
            {
                // Total SLA minutes; 0 when no SLA is attached, which makes both band thresholds
                // 0.
                int totalMin = i.SLA == null ? 0 : i.SLA.Time;

                // Issues already at status 999 or 998 are left untouched by this pass.
                if(i.Entity.SLAStatus != 999 && i.Entity.SLAStatus != 998)
                {
                    // Bands, checked in order: 0 when time has run out, 1 at or under 10% of the
                    // total, 2 above 10% up to 70%, 3 above 70%. Thresholds use integer division:
                    // a total of 600 gives 60 and 420, so 45 minutes left is band 1 and 300 is
                    // band 2. Null minutes match no branch.
                    if(i.SLATimeLeftMinutes <= 0 && i.SLATimeLeftMinutes != null)
                    {
                        // An unchanged band skips the update, so the store is written only on
                        // transitions.
                        if (i.Entity.SLAStatus == 0) continue;
                        i.Entity.SLAStatus = 0;
                        issueManager.Update(i.Entity, true);
                    }
                    else if (i.SLATimeLeftMinutes <= (totalMin*10/100) && i.SLATimeLeftMinutes != null)
                    {
                        if (i.Entity.SLAStatus == 1) continue;
                        i.Entity.SLAStatus = 1;
                        issueManager.Update(i.Entity, true);
                    }
                    else if (i.SLATimeLeftMinutes > (totalMin*10/100) && i.SLATimeLeftMinutes <= (totalMin*70/100) && i.SLATimeLeftMinutes != null)
                    {
                        if (i.Entity.SLAStatus == 2) continue;
                        i.Entity.SLAStatus = 2;
                        issueManager.Update(i.Entity, true);
                        continue;
                    }
                    else if (i.SLATimeLeftMinutes > (totalMin*70/100) && i.SLATimeLeftMinutes != null)
                    {
                        if (i.Entity.SLAStatus == 3) continue;
                        i.Entity.SLAStatus = 3;
                        issueManager.Update(i.Entity, true);
                    }
                }
            }

            #endregion

            //Allow saving workspace after the last save in the SLA timer so that workspace saving doesnt get skipped in the rules
            Thread.Sleep(20000);

            #region Rule

            // Compiled rule sets come from the app cache rather than being rebuilt on each run.
            List<CompiledRulesActions> rulesActions = AppCache.Instance.GetRulesAndActions();

            ItemFilterManager issueFilterManager = new ItemFilterManager(issueManager);

            RuleRunner runner = new RuleRunner();

            // One event-args object for the job's user is reused for every action; its Issue is
            // reassigned before each invocation.
            IssueDtoEventArgs arg = new IssueDtoEventArgs(issueManager.GeminiContext as GeminiContext, issueManager.UserContext.User.Entity, null);

            foreach (CompiledRulesActions ra in rulesActions)
            {
                if (!ra.RulesActions.OnTimer || !ra.RulesActions.Enabled)
                    continue;

                // Reuses the issues variable; the SLA list is no longer needed.
                issues = issueManager.GetFiltered(ra.Filter);

                foreach (IssueDto issue in issues)
                {
                    bool runActions = false;
                    bool addOneTime = false;

                    // Record of fired one-time rule sets for this issue, keyed by issue, app and
                    // control id; may be null if nothing was saved yet.
                    var store = issueManager.GeminiContext.IssueWidgetStore.Get<IssueRuleActionData>(issue.Id, AppConstants.AppId, AppConstants.ControlId);

                    if (ra.RulesActions.OneTimeAction)
                    {
                        // A one-time set already recorded for this issue is skipped, so neither
                        // its conditions nor its actions run again.
                        if (store != null && store.Value != null && store.Value.ActionsFired.Contains(ra.RulesActions.Id))
                        {
                            continue;
                        }
                        // A fresh record is built only for one-time sets; for other sets store is
                        // never saved.
                        if (store == null || store.Value == null)
                        {
                            store = new IssueWidgetData<IssueRuleActionData>();
                            store.IssueId = issue.Id;
                            store.AppId = AppConstants.AppId;
                            store.ControlId = AppConstants.ControlId;
                            store.Value = new IssueRuleActionData();
                        }
                    }

                    string log = string.Empty;

                    // log receives the runner's text output, which Log writes only in scheduler
                    // debug mode.
                    bool success = runner.Run(ra.CompiledRules, issue, null, null, false, GeminiApp.Config.SchedulerDebugMode, out log);

                    if (success)
                    {
                        foreach (CompiledAction ca in ra.CompiledActions)
                        {
                            arg.Issue = issue;

                            // Each action receives the issue through arg plus its stored parameter
                            // strings and reports whether it changed the issue.
                            bool performedUpdate = ca.Func.Invoke(arg, ca.Action.Parameters);

                            // Once any action reports an update this stays true; every action
                            // still runs regardless.
                            runActions = runActions ? true : performedUpdate;

                            if (GeminiApp.Config.SchedulerDebugMode)
                            {
                                log += System.Environment.NewLine + string.Format("Action {0} fired on {1}", ca.Action.Type, ca.Action.Parameters.ToDelimited(","));
                            }

                            // The rule-set id is added once per issue even when several actions
                            // run, avoiding duplicate entries.
                            if (ra.RulesActions.OneTimeAction && !addOneTime)
                            {
                                addOneTime = true;
                                store.Value.ActionsFired.Add(ra.RulesActions.Id);
                            }
                        }
                    }

                    // One Update after all actions saves their combined changes to the issue.
                    if (runActions)
                    {
                        issueManager.Update(issue);
                    }
                    // True only when the conditions passed and at least one action ran, so a
                    // one-time set without a match stays eligible on later runs.
                    if (addOneTime)
                    {
                        issueManager.GeminiContext.IssueWidgetStore.Save(store);
                    }

                    Log(ra, log);
                }
            }
            #endregion

            return true;
        }

        public override void Shutdown()
        {
        }

        /// <summary>
        /// Falls back to a schedule built from 1 when none has been configured.
        /// </summary>
        public override TimerJobSchedule GetInterval(IGlobalConfigurationWidgetStore dataStore)
        {
            return AppCache.Instance.Config.Schedule ?? new TimerJobSchedule(1);
        }

        /// <summary>
        /// Changes the cached config object in place, so GetInterval returns the new schedule at
        /// once, then persists it under the app id.
        /// </summary>
        public override void SetInterval(IGlobalConfigurationWidgetStore dataStore, TimerJobSchedule schedule)
        {
            SLAConfig cfg = AppCache.Instance.Config;
            cfg.Schedule = schedule;

            dataStore.Save(AppConstants.AppId, cfg);
        }

        /// <summary>
        /// Writes the log only when it has text and scheduler debug mode is on, tagged with the
        /// rule set's name and id.
        /// </summary>
        private static void Log(CompiledRulesActions rule, string log)
        {
            if (log.HasValue() && GeminiApp.Config.SchedulerDebugMode)
            {
                Countersoft.Gemini.Extensibility.LogService.Logger.LogDebug("Rules & Actions", string.Format("RULE: {0} ({1}) - {2}", rule.RulesActions.Name, rule.RulesActions.Id, log));
            }
        }
    }

}
