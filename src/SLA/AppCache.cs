/*
 * Holds one process-wide instance that keeps the app's SLA configuration, the SLA records and a
 * compiled list of rules with their actions. Instance creates it on first use under a lock, and
 * the constructor loads the stored configuration and compiles at once. GetRulesAndActions rebuilds
 * the compiled list only when the platform cache reports newer rules or SLA data, or the day has
 * changed. Otherwise it hands back a copy of the cached list.
 */
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini;
using SLA.Models;
using System;
using System.Collections.Generic;
using SLA.Helpers;

namespace SLA
{
    public class AppCache
    {
        private static object _syncRoot = new Object();
        private static AppCache _instance = null;

        public List<SLAData> SLAs { get; set; }
        private DateTime _lastCompiledRulesActions = DateTime.MinValue;
        DateTime _lastCompiledRulesActionsSLA = DateTime.MinValue;
        List<CompiledRulesActions> _compiled = null;
        SLAConfig _config = null;

        private AppCache()
        {
            // Default settings, kept when no stored configuration exists.
            _config = new SLAConfig();

            LoadConfig();
        }

        public SLAConfig Config => _config;

        public List<CompiledRulesActions> GetRulesAndActions()
        {
            var context = GeminiApp.Cache();

            // Recompiles when nothing is compiled yet, when SLAs is missing, when either store
            // refreshed after the stamps saved at the last build, or when the saved rules stamp is
            // older than today's UTC midnight.
            if ((_compiled == null) || (SLAs == null) || (_lastCompiledRulesActions < context.RulesActions.LastRefreshUTC) || (_lastCompiledRulesActions < DateTime.UtcNow.Date) || (_lastCompiledRulesActionsSLA < context.SLA.LastRefreshUTC))
            {
                var temp = context.RulesActions.GetAll();

                // The stamps come from the stores, not the clock, so a later refresh of either
                // store is caught by the comparison above.
                _lastCompiledRulesActions = context.RulesActions.LastRefreshUTC;
                _lastCompiledRulesActionsSLA = context.SLA.LastRefreshUTC;
                var compiled = new List<CompiledRulesActions>(temp.Count);
                var compiler = new RuleCompiler();
                var actionCompiler = new ActionCompiler();

                foreach (var x in temp)
                {
                    var compiledRule = new CompiledRulesActions();

                    compiledRule.RulesActions = x;

                    foreach (var rule in x.Rules)
                    {
                        compiledRule.CompiledRules.Add(compiler.Compile(x, rule, compiledRule.Filter));
                    }

                    foreach (var rule in x.Actions)
                    {
                        compiledRule.CompiledActions.Add(actionCompiler.Compile(rule));
                    }

                    compiled.Add(compiledRule);
                }

                // add SLA
                SLAs = context.SLA.GetAll();

                foreach (var sla in SLAs)
                {
                    // A rule linked to an SLA takes that SLA's Sequence. For example, an SLA with
                    // Id 5 and Sequence 2 sets Sequence 2 on every rule whose SLAId is 5. A null
                    // SLAId compares as 0.
                    compiled.FindAll((c) => { return c.RulesActions.SLAId.GetValueOrDefault() == sla.Id; }).ForEach((r) => { r.RulesActions.Sequence = sla.Sequence; });
                }

                _compiled = compiled;
            }

            // This is a new list with the same entries: callers may filter or reorder it without
            // touching the cache, but changes made to an entry are shared.
            return new List<CompiledRulesActions>(_compiled);
        }

        public void LoadConfig()
        {
            var glob = GeminiApp.GeminiContext().GlobalConfigurationWidgetStore.Get<SLAConfig>(AppConstants.AppId);

            if ((glob != null) && (glob.Value != null))
            {
                _config = glob.Value;
            }

            // Compiles straight away so the first Instance call returns a filled cache.
            GetRulesAndActions();
        }

        public static AppCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        // Checked again inside the lock so two threads racing past the outer check
                        // create only one instance.
                        if (_instance == null)
                        {
                            _instance = new AppCache();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
