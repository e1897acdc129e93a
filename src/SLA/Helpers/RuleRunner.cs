/*
 * Decides whether an issue, optionally with a new comment and the acting user, satisfies every
 * condition in a list of compiled rules. Run walks the rules in order. For each rule it first
 * applies the rule's project filter, then picks one issue attribute by the rule's flag and hands
 * it to a Compare overload that fits the value's type: int, nullable int, id list, double, date,
 * text, '|'-separated text, originator type or bool. The first failing condition ends the run with
 * false, and all rules passing gives true. Every match and mismatch is written to a StringLogger,
 * whose text comes back through the out parameter and is empty unless debug mode was requested.
 */
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Contracts.Caching;
using Countersoft.Gemini.Extensibility.Apps;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Infrastructure;
using Countersoft.Gemini.Infrastructure.Managers;
using SLA.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SLA.Helpers
{
    /// <summary>
    /// Holds no instance state besides the constant below, so one instance can evaluate any number
    /// of rule lists. Each Run call builds its own logger.
    /// </summary>
    public class RuleRunner
    {
        /// <summary>
        /// Value that may appear in a rule's id list to stand for the acting user. The Compare
        /// overloads that take currentUserId swap it for that user's id before matching.
        /// </summary>
        const int MeUserPlaceholder = -3;

        /// <summary>
        /// Matches a nullable id against the rule's values. For Equal and Contains, a null left
        /// side counts as a match only when the rule lists no values. For NotEqual, that same case
        /// is a non-match. Otherwise null is treated as 0, so null against [0] with Equal gives
        /// true. Ordering operators read only the first rule value, and List indexing throws if the
        /// rule list is empty.
        /// </summary>
        bool Compare(int? leftValue, List<int> rightValues, CompiledRule.OperatorType o, int currentUserId = 0)
        {
            // A currentUserId of 0 means no acting user was given. The placeholder is then left in
            // the list and can match only a left value equal to it.
            if (currentUserId != 0)
            {
                // The list is copied first so the substitution does not change the caller's list,
                // which is the rule's own IntValues and is read again by later calls.
                rightValues = new List<int>(rightValues);
                // IndexOf finds only the first placeholder, so a second occurrence in the same
                // list would stay as it is.
                int index = rightValues.IndexOf(MeUserPlaceholder);
                if (index >= 0)
                    rightValues[index] = currentUserId;
            }

            switch (o)
            {
                // For single values, Equal and Contains mean the same thing here: membership in
                // the rule's list.
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    if (!leftValue.HasValue && rightValues.Count == 0) return true;
                    return rightValues.Contains(leftValue.GetValueOrDefault());

                case CompiledRule.OperatorType.NotEqual:
                    // This mirrors the empty case above: no value against no rule values is
                    // treated as equal, so NotEqual fails.
                    if (!leftValue.HasValue && rightValues.Count == 0) return false;
                    return !(rightValues.Contains(leftValue.GetValueOrDefault()));

                case CompiledRule.OperatorType.GreaterThan:
                    // Ordering operators compare with the first rule value only, and any further
                    // values are ignored.
                    return leftValue.GetValueOrDefault() > rightValues[0];

                case CompiledRule.OperatorType.GreaterThanOrEqual:
                    return leftValue.GetValueOrDefault() >= rightValues[0];

                case CompiledRule.OperatorType.LessThan:
                    return leftValue.GetValueOrDefault() < rightValues[0];


                case CompiledRule.OperatorType.LessThanOrEqual:
                    return leftValue.GetValueOrDefault() <= rightValues[0];

                default:
                    return false;
            }

        }

        /// <summary>
        /// Works like the nullable overload but without the empty-list special cases. With an empty
        /// rule list, Equal and Contains give false and NotEqual gives true. Run uses it among
        /// others for computed counts and minute totals, where the left side can never be null.
        /// </summary>
        bool Compare(int leftValue, List<int> rightValues, CompiledRule.OperatorType o, int currentUserId = 0)
        {
            if (currentUserId != 0)
            {
                // The list is copied so the rule's stored values keep the placeholder for the next
                // issue and user.
                rightValues = new List<int>(rightValues);
                int index = rightValues.IndexOf(MeUserPlaceholder);
                if (index >= 0)
                    rightValues[index] = currentUserId;
            }

            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    return rightValues.Contains(leftValue);

                case CompiledRule.OperatorType.NotEqual:
                    return !(rightValues.Contains(leftValue));

                case CompiledRule.OperatorType.GreaterThan:
                    // Example: a count of 3 against GreaterThan [2] is true. A second rule value,
                    // as in [2, 10], plays no part.
                    return leftValue > rightValues[0];

                case CompiledRule.OperatorType.GreaterThanOrEqual:
                    return leftValue >= rightValues[0];

                case CompiledRule.OperatorType.LessThan:
                    return leftValue < rightValues[0];


                case CompiledRule.OperatorType.LessThanOrEqual:
                    return leftValue <= rightValues[0];

                default:
                    return false;
            }

        }

        /// <summary>
        /// Compares numeric custom field data. Equality uses exact double equality through
        /// List.Contains, so values that differ only by rounding do not match. No user placeholder
        /// applies to doubles.
        /// </summary>
        bool Compare(double leftValue, List<double> rightValues, CompiledRule.OperatorType o)
        { 
            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    return rightValues.Contains(leftValue);

                case CompiledRule.OperatorType.NotEqual:
                    return !(rightValues.Contains(leftValue));

                case CompiledRule.OperatorType.GreaterThan:
                    return leftValue > rightValues[0];

                case CompiledRule.OperatorType.GreaterThanOrEqual:
                    return leftValue >= rightValues[0];

                case CompiledRule.OperatorType.LessThan:
                    return leftValue < rightValues[0];


                case CompiledRule.OperatorType.LessThanOrEqual:
                    return leftValue <= rightValues[0];

                default:
                    return false;
            }

        }

        /// <summary>
        /// Matches a set of ids, such as components, resources, groups or organizations, against
        /// the rule's ids. Equal and Contains succeed as soon as any left id is in the rule list.
        /// NotEqual fails as soon as any left id is in it. Example: left [4,7], right [7],
        /// NotEqual: 4 sets the flag, then 7 returns false. Left [4,5] ends the loop with the flag
        /// set and returns true.
        /// </summary>
        bool Compare(List<int> leftValue, List<int> rightValues, CompiledRule.OperatorType o, int currentUserId = 0)
        {
            if (currentUserId != 0)
            {
                rightValues = new List<int>(rightValues);
                int index = rightValues.IndexOf(MeUserPlaceholder);
                if (index >= 0)
                    rightValues[index] = currentUserId;
            }

            // Set only by NotEqual when a left id is absent from the rule list. It becomes the
            // result when the loop ends without returning early.
            bool notequalmatch = false;

            // An empty left list skips the loop entirely, so only the checks after it decide the
            // result.
            foreach (int Id in leftValue)
            {
                switch (o)
                {
                    case CompiledRule.OperatorType.Equal:
                    case CompiledRule.OperatorType.Contains:
                        if (rightValues.Contains(Id))
                        {
                            return true;
                        }
                        break;
                    case CompiledRule.OperatorType.NotEqual:
                        if (rightValues.Contains(Id))
                        {
                            return false;
                        }
                        else
                            notequalmatch = true;
                        break;
                    case CompiledRule.OperatorType.GreaterThan:
                        // These cases return inside the loop, so only the first id is ever
                        // compared. With ids [2,9] and GreaterThan [5], the result is false even
                        // though 9 is greater.
                        return Id > rightValues[0];
                    case CompiledRule.OperatorType.GreaterThanOrEqual:
                        return Id >= rightValues[0];
                    case CompiledRule.OperatorType.LessThan:
                        return Id < rightValues[0];
                    case CompiledRule.OperatorType.LessThanOrEqual:
                        return Id <= rightValues[0];
                }
            }

            // With nothing on either side, NotEqual fails. With no left ids but some rule ids, it
            // passes, since nothing on the left can equal a rule id.
            if (o == CompiledRule.OperatorType.NotEqual)
            {
                if (leftValue.Count == 0 && rightValues.Count == 0)
                {
                    return false;
                }

                if (leftValue.Count == 0)
                {
                    return true;
                }
            }

            // Equal, Contains, an unlisted operator, or an ordering operator with no left ids
            // reach this point. Both lists empty counts as a match. Otherwise the flag decides,
            // and it is false for every operator except NotEqual.
            if (leftValue.Count == 0 && rightValues.Count == 0)
            {
                return true;
            }

            return notequalmatch;

        }

        /// <summary>
        /// Dates are compared by full DateTime value, time of day included. Run strips the time
        /// from created and revised dates, and passes DateTime.MinValue for missing start, due and
        /// custom dates.
        /// </summary>
        bool Compare(DateTime leftValue, List<DateTime> rightValues, CompiledRule.OperatorType o)
        {
            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    return rightValues.Contains(leftValue);

                case CompiledRule.OperatorType.NotEqual:
                    return !(rightValues.Contains(leftValue));

                case CompiledRule.OperatorType.GreaterThan:
                    return leftValue > rightValues[0];

                case CompiledRule.OperatorType.GreaterThanOrEqual:
                    return leftValue >= rightValues[0];

                case CompiledRule.OperatorType.LessThan:
                    return leftValue < rightValues[0];


                case CompiledRule.OperatorType.LessThanOrEqual:
                    return leftValue <= rightValues[0];

                default:
                    return false;
            }

        }

        /// <summary>
        /// Text match used for title, description, comment text, originator data and plain-text
        /// custom fields. Equal and Contains both mean a case-insensitive substring search, so
        /// "down" matches "Server Down". An empty rule value, or an empty rule list, matches only
        /// an empty left value. NotEqual fails wherever a value would have matched, but an empty
        /// rule list always passes. Ordering operators compare against the first rule value.
        /// </summary>
        bool Compare(string leftValue, List<string> rightValues, CompiledRule.OperatorType o)
        {
            // Null is treated as empty so that the substring and emptiness checks below never see
            // null.
            if (leftValue == null)
                leftValue = string.Empty;

            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:

                    // Empty text with no rule values counts as a match. Non-empty text with no
                    // rule values falls through the loop and returns false.
                    if (leftValue.IsEmpty() && rightValues.Count == 0)
                        return true;

                    foreach (string item in rightValues)
                    { 
                        // The HasValue guard keeps empty items out of the substring search. The
                        // next check matches an empty item only against empty text.
                        if (item.HasValue() && leftValue.Contains(item, StringComparison.InvariantCultureIgnoreCase))
                            return true;

                        if (item.IsEmpty() && leftValue.IsEmpty())
                            return true;
                    }

                    return false;

                case CompiledRule.OperatorType.NotEqual:

                    // NotEqual fails on the first rule value that would have matched under Equal.
                    // For example, ["x","y"] against the text "box" returns false on "x".
                    foreach (string item in rightValues)
                    {
                        if (item.HasValue() && leftValue.Contains(item, StringComparison.InvariantCultureIgnoreCase))
                            return false;

                        if (item.IsEmpty() && leftValue.IsEmpty())
                            return false;
                    }

                    // Also reached when the rule list is empty, so NotEqual with no values passes
                    // for any text.
                    return true;

                case CompiledRule.OperatorType.GreaterThan:
     
                    // String.Compare orders case-insensitively with the invariant culture. "apple"
                    // GreaterThan ["Apple"] is false because the two compare equal.
                    return (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) > 0);

                case CompiledRule.OperatorType.GreaterThanOrEqual:

                    return (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) >= 0);

                case CompiledRule.OperatorType.LessThan:

                    return (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) < 0);


                case CompiledRule.OperatorType.LessThanOrEqual:

                    return (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) <= 0);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Works like the text overload, but for values holding several entries joined by '|'. Each
        /// entry is tested in turn, and the first entry that satisfies the operator returns true.
        /// Contains is a substring test per entry, and Equal is a whole-entry, case-insensitive
        /// test. Example: "Red|Blue" with Equal ["blue"] is true, with NotEqual ["green"] is true,
        /// and with NotEqual ["RED"] is false.
        /// </summary>
        bool CompareFull(string lValue, List<string> rightValues, CompiledRule.OperatorType o)
        {
            if (lValue == null)
                lValue = string.Empty;

            // A null or empty value splits into a single empty entry, so leftValues.Length == 1
            // below means the value had no separator.
            var leftValues = lValue.Split('|');

            foreach (var leftValue in leftValues)
            {
                switch (o)
                {
                    case CompiledRule.OperatorType.Contains:

                        // An empty value with no rule values counts as a match, but only when the
                        // field held no separator.
                        if (leftValues.Length == 1 && leftValue.IsEmpty() && rightValues.Count == 0)
                            return true;

                        foreach (string item in rightValues)
                        {
                            if (item.HasValue() && leftValue.Contains(item, StringComparison.InvariantCultureIgnoreCase))
                                return true;

                            if (item.IsEmpty() && leftValue.IsEmpty())
                                return true;
                        }

                        break;

                    case CompiledRule.OperatorType.Equal:

                        if (leftValues.Length == 1 && leftValue.IsEmpty() && rightValues.Count == 0)
                            return true;

                        foreach (string item in rightValues)
                        {
                            // This uses whole-entry equality rather than substring search, which
                            // is the only difference from the Contains case above.
                            if (item.HasValue() && leftValue.Equals(item, StringComparison.InvariantCultureIgnoreCase))
                                return true;

                            if (item.IsEmpty() && leftValue.IsEmpty())
                                return true;
                        }

                        break;

                    case CompiledRule.OperatorType.NotEqual:

                        // Records whether this entry equals any rule value. One such entry makes
                        // the whole NotEqual check fail.
                        bool one = false;

                        foreach (string item in rightValues)
                        {
                            if (item.HasValue() && leftValue.Equals(item, StringComparison.InvariantCultureIgnoreCase))
                            {
                                one = true;
                                break;
                            }

                            // An empty rule value excludes an empty entry only when it is the sole
                            // entry. The empty piece in "A||B" does not trigger it here, although
                            // Equal above would match it.
                            if (item.IsEmpty() && leftValue.IsEmpty() && leftValues.Length == 1)
                            {
                                one = true;
                                break;
                            }
                        }

                        if (one)
                            return false;

                        break;

                    case CompiledRule.OperatorType.GreaterThan:

                        // Ordering operators pass if any entry compares favourably with the first
                        // rule value, using the same invariant, case-insensitive comparison as the
                        // text overload.
                        if (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) > 0)
                            return true;

                        break;

                    case CompiledRule.OperatorType.GreaterThanOrEqual:

                        if (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) >= 0)
                            return true;

                        break;

                    case CompiledRule.OperatorType.LessThan:

                        if (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) < 0)
                            return true;

                        break;

                    case CompiledRule.OperatorType.LessThanOrEqual:

                        if (String.Compare(leftValue, rightValues[0], StringComparison.InvariantCultureIgnoreCase) <= 0)
                            return true;

                        break;

                    // An operator outside the handled set returns false at the first entry,
                    // without checking the rest.
                    default:
                        return false;
                }
            }

            // Reaching this line means no entry returned early. For NotEqual, that means no entry
            // matched, so it passes. For every other operator nothing matched, so it fails.
            return o == CompiledRule.OperatorType.NotEqual;
        }

        /// <summary>
        /// Rule values are stored as text and converted with ToEnum on every call. Ordering
        /// operators compare the enum's underlying values against the first converted value.
        /// </summary>
        bool Compare(IssueOriginatorType leftValue, List<string> rightValues, CompiledRule.OperatorType o)
        {
            var finalValues = new List<IssueOriginatorType>(rightValues.Count);

            foreach (var value in rightValues)
            {
                finalValues.Add(value.ToEnum<IssueOriginatorType>());
            }

            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    return finalValues.Contains(leftValue);

                case CompiledRule.OperatorType.NotEqual:
                    return !(finalValues.Contains(leftValue));

                case CompiledRule.OperatorType.GreaterThan:
                    return leftValue > finalValues[0];

                case CompiledRule.OperatorType.GreaterThanOrEqual:
                    return leftValue >= finalValues[0];

                case CompiledRule.OperatorType.LessThan:
                    return leftValue < finalValues[0];


                case CompiledRule.OperatorType.LessThanOrEqual:
                    return leftValue <= finalValues[0];

                default:
                    return false;
            }
        }

        /// <summary>
        /// Rule values are converted with ToBool. Only Equal, Contains and NotEqual are handled, so
        /// any ordering operator gives false.
        /// </summary>
        bool Compare(bool leftValue, List<string> rightValues, CompiledRule.OperatorType o)
        {
            var finalValues = new List<bool>(rightValues.Count);

            foreach (var value in rightValues)
            {
                finalValues.Add(value.ToBool());
            }

            switch (o)
            {
                case CompiledRule.OperatorType.Equal:
                case CompiledRule.OperatorType.Contains:
                    return finalValues.Contains(leftValue);

                case CompiledRule.OperatorType.NotEqual:
                    return !(finalValues.Contains(leftValue));

                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches the issue's originator text against the rule's strings with the text overload.
        /// When the issue carries no originator data, the email of the reporting user from the
        /// application cache is used instead, and a user not found in the cache fails the check.
        /// Each path logs its own outcome, so Run adds no message of its own for source rules.
        /// </summary>
        public bool CheckIssueSource(Issue issue, CompiledRule rule, ref StringLogger log)
        {
            if (issue == null)
                return false;

            // Holds the value shown in the success message: the originator data, or the user's
            // email once it has been looked up.
            string sourceValue = issue.OriginatorData;

            // If the originator data is empty, we need to pull the email address from the user record
            if (issue.OriginatorData.IsEmpty())
            {
                var user = GeminiApp.Cache().Users.Get(issue.ReportedBy);

                // The null test comes first so that user.Email is read only for a user that was
                // found.
                if (user == null || !Compare(user.Email, rule.StringValues, rule.Operator))
                {
                    log.Log(rule, $"Source didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(user == null ? string.Empty : user.Email)}");

                    return false;
                }

                sourceValue = user.Email;
            }
            else
            {
                if (!Compare(issue.OriginatorData, rule.StringValues, rule.Operator))
                {
                    log.Log(rule, $"Source didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.OriginatorData}");

                    return false;
                }
            }

            log.Log(rule, $"Source matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {sourceValue}");

            return true;
        }
         
        /// <summary>
        /// Applies the same logic as CheckIssueSource to a comment, falling back to the commenting
        /// user's email. A null comment returns false without writing a log line.
        /// </summary>
        public bool CheckCommentSource(IssueComment comment, CompiledRule rule, ref StringLogger log)
        {
            if (comment == null)
                return false;

            string sourceValue = comment.OriginatorData;

            // If the originator data is empty, we need to pull the email address from the user record
            if (comment.OriginatorData.IsEmpty())
            {
                // The user is looked up by the comment's UserId, not by the issue's reporter.
                var user = GeminiApp.Cache().Users.Get(comment.UserId);

                if (user == null || !Compare(user.Email, rule.StringValues, rule.Operator))
                {
                    log.Log(rule, $"Comment source didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(user == null ? string.Empty : user.Email)}");

                    return false;
                }

                sourceValue = user.Email;
            }
            else
            {
                if (!Compare(comment.OriginatorData, rule.StringValues, rule.Operator))
                {
                    log.Log(rule, $"Comment source didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {comment.OriginatorData}");

                    return false;
                }
            }

            log.Log(rule, $"Comment source matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {sourceValue}");

            return true;
        }
         

        /// <summary>
        /// Collects debug text when enabled and discards it otherwise. This lets Run call Log
        /// unconditionally instead of testing the debug flag at each call.
        /// </summary>
        public class StringLogger
        {
            /// <summary>
            /// Created only in logging mode and stays null otherwise. Only the delegates bound in
            /// the constructor touch it.
            /// </summary>
            StringBuilder _buffer;

            /// <summary>
            /// Points either at the buffer's AppendLine or at VoidLog, chosen once in the
            /// constructor.
            /// </summary>
            Func<string, StringBuilder> _log;
            /// <summary>
            /// A public delegate field that hides object.ToString. sLog.ToString() invokes
            /// whichever function the constructor bound, returning the buffer's full text or an
            /// empty string.
            /// </summary>
            public Func<string> ToString;

            public StringLogger(bool log)
            {
                if(log)
                {
                    _buffer = new StringBuilder();
                     
                    // Bound to the buffer's own methods, so each Log call appends one line and
                    // ToString returns everything appended up to that moment.
                    _log = _buffer.AppendLine;
                    ToString = _buffer.ToString;
                }
                else
                {
                    // A no-op pair used when logging is off: Log returns null and ToString returns
                    // an empty string.
                    _log = VoidLog;
                    ToString = VoidToString;
                }
            }

            private string VoidToString()
            {
                return string.Empty;
            }

            private StringBuilder VoidLog(string text)
            {
                return null;
            }

            /// <summary>
            /// Prefixes the text with the rule's action id, padded on the left to five characters,
            /// and the rule's name. For example, id 42 named Urgent gives "ID:   42 (Urgent), "
            /// before the text. A null rule logs the text bare, as Run does for its opening line.
            /// Returns the StringBuilder from AppendLine, or null when logging is off.
            /// </summary>
            public StringBuilder Log(CompiledRule rule, string text)
            {
                if(rule!=null)
                { 
                    return _log($"ID:{rule.RuleActionId.ToString().PadLeft(5)} ({rule.RuleName}), {text}");
                }
                else
                { 
                    return _log(text);
                }
            }
        }
         
        /// <summary>
        /// Evaluates the rules as a conjunction, so every rule must pass for true. Each rule first
        /// has its project filter applied, then exactly one condition is checked, chosen by the
        /// first of its Is flags that is set in the else-if chain. A rule with none of those flags
        /// set is checked only against its project filter. On the first failure the log so far goes
        /// to the out parameter and false is returned, so later rules are neither checked nor
        /// logged.
        /// </summary>
        public bool Run(List<CompiledRule> rules, IssueDto issue, IssueComment comment, User actionUser, bool issueCreated, bool debugMode, out string log)
        {
            var sLog = new StringLogger(debugMode);

            // An Id of 0 is logged as a newly created issue and identified by its title instead.
            if (issue.Id != 0)
            {
                sLog.Log(null, "Checking issue: " + issue.Id);
            }
            else
            {
                sLog.Log(null, "Checking newly created issue: " + issue.Title);
            }

            // The order of rules only affects which failure is reported and how much gets logged.
            // The result is the same for any order.
            foreach (var rule in rules)
            {
                // Check project
                if (rule.Rule.ProjectId.Count > 0)
                {
                    // This filter applies to every rule whatever its condition, and a mismatch
                    // fails the whole run. An empty ProjectId list means no project restriction.
                    // The operator shown in the message is not used by this test.
                    if (!rule.Rule.ProjectId.Contains(issue.Entity.ProjectId))
                    {
                        sLog.Log(rule, $"Project ids didn't match using operator {rule.Operator}. Looking for {rule.Rule.ProjectId.ToDelimited(",")} found {issue.Entity.ProjectId}");

                        // The log is captured before each early return so the caller also sees the
                        // line explaining the failure.
                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Project ids matched using operator {rule.Operator}. Looked for {rule.Rule.ProjectId.ToDelimited(",")} and found {issue.Entity.ProjectId}");
                    }  
                }

                // The flags are tested in this fixed order and only the first one set is
                // evaluated, so a later flag on the same rule is ignored.
                if (rule.IsStatus)
                {
                    if (!Compare(issue.Entity.StatusId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Status ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.StatusId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Status ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.StatusId}");
                    }
                }
                else if (rule.IsType)
                {
                    if (!Compare(issue.Entity.TypeId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Type ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.TypeId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Type ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.TypeId}");
                    }
                }
                else if (rule.IsProject)
                {
                    // This is separate from the ProjectId filter above: it compares the issue's
                    // project with the rule's IntValues and honours the rule's operator.
                    if (!Compare(issue.Entity.ProjectId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Project ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ProjectId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Project ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ProjectId}");
                    }
                }
                else if (rule.IsComponent)
                {
                    // Component ids go through the list overload. No acting-user substitution is
                    // done for them.
                    if (!Compare(issue.Entity.GetComponents(), rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Components didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.GetComponents().ToDelimited(",")}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Components matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.GetComponents().ToDelimited(",")}");
                    }
                }
                else if (rule.IsVersion)
                {
                    // The version goes through the nullable overload, so an issue with no version
                    // matches an Equal rule that has no values. The log shows a missing version as
                    // 0.
                    if (!Compare(issue.Entity.FixedInVersionId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Version didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.FixedInVersionId.GetValueOrDefault()}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Version matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.FixedInVersionId.GetValueOrDefault()}");
                    }
                }
                else if (rule.IsProjectLabel)
                {
                    // The label is read from the issue's project rather than from the issue
                    // entity. A project without a label follows the nullable overload's rules and
                    // is logged as 0.
                    if (!Compare(issue.Project.LabelId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Project Label didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Project.LabelId.GetValueOrDefault()}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Project Label matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Project.LabelId.GetValueOrDefault()}");
                    }
                }
                else if (rule.IsResolution)
                {
                    if (!Compare(issue.Entity.ResolutionId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Resolution ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ResolutionId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Resolution ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ResolutionId}");
                    }
                }
                else if (rule.IsPriority)
                {
                    if (!Compare(issue.Entity.PriorityId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Priority ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.PriorityId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Priority ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.PriorityId}");
                    }
                }
                else if (rule.IsSeverity)
                {
                    if (!Compare(issue.Entity.SeverityId, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Severity ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.SeverityId}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Severity ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.SeverityId}");
                    }
                }
                else if (rule.IsVisibilityGroup)
                {
                    if (!Compare(issue.Entity.Visibility, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Visibility ids didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.Visibility}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Visibility ids matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.Visibility}");
                    }
                }
                else if (rule.IsEmailsCount)
                {
                    // Counts comments whose originator type is Email. For example, an issue with
                    // three emailed comments passes GreaterThan [2].
                    var count = issue.Comments.Count(c => c.Entity.OriginatorType == IssueOriginatorType.Email);

                    if (!Compare(count, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Email count didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {count}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Email count matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {count}");
                    }
                }
                else if (rule.IsStartDate)
                {
                    // A missing start date becomes DateTime.MinValue, so it is earlier than any
                    // real rule date and passes LessThan rules.
                    if (!Compare(issue.Entity.StartDate.GetValueOrDefault(), rule.DateValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Start date didn't match using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.StartDate.HasValue ? issue.Entity.StartDate.ToString() : string.Empty)}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Start date matched using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.StartDate.HasValue ? issue.Entity.StartDate.ToString() : string.Empty)}");
                    }
                }
                else if(rule.IsDueDate)
                {
                    // A missing due date becomes DateTime.MinValue in the same way as the start
                    // date above.
                    if (!Compare(issue.Entity.DueDate.GetValueOrDefault(), rule.DateValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Due date didn't match using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.DueDate.HasValue ? issue.Entity.DueDate.ToString() : string.Empty)}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Due date matched using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.DueDate.HasValue ? issue.Entity.DueDate.ToString() : string.Empty)}");
                    }
                }
                else if (rule.IsCreatedDate)
                {
                    // Only the calendar date of creation is compared, with the time of day
                    // dropped. An Equal rule therefore matches only if its own date value carries
                    // no time part.
                    if (!Compare(issue.Entity.Created.Date, rule.DateValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Created date didn't match using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.Created.Date)}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Created date matched using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.Created.Date)}");
                    }
                }
                else if (rule.IsRevisedDate)
                {
                    // The revision time is truncated to the date in the same way, so every update
                    // on one day compares the same.
                    if (!Compare(issue.Entity.Revised.Date, rule.DateValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Revised date didn't match using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.Revised.Date)}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Revised date matched using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(issue.Entity.Revised.Date)}");
                    }
                }
                else if (rule.IsTitle)
                {
                    if (!Compare(issue.Entity.Title, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Title didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.Title}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Title matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.Title}");
                    }
                }
                else if (rule.IsDescription)
                {
                    if (!Compare(issue.Entity.Description, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Description didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.Description}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Description matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.Description}");
                    }
                }
                else if (rule.IsSource)
                {
                    // CheckIssueSource writes its own log lines, so only the out parameter is set
                    // here.
                    if (!CheckIssueSource(issue.Entity, rule, ref sLog))
                    {
                        log = sLog.ToString();

                        return false;
                    }
                }
                else if (rule.IsSourceType)
                {
                    // The originator type is compared as an enum parsed from the rule's strings,
                    // so ordering operators follow the enum's numeric order.
                    if (!Compare(issue.Entity.OriginatorType, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Source type didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.OriginatorType}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Source type matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.Entity.OriginatorType}");
                    }
                }
                else if (rule.IsInSLA)
                {
                    // IsInSLA is a bool, matched against the rule's strings after ToBool
                    // conversion.
                    if (!Compare(issue.IsInSLA, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"In SLA didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.IsInSLA}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"In SLA matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {issue.IsInSLA}");
                    }
                }
                else if (rule.IsSLATimeLeft)
                {
                    // Fails before any comparison when the issue is not in an SLA or has no
                    // time-left value. In that case the log shows an empty value.
                    if (!issue.IsInSLA || !issue.SLATimeLeftMinutes.HasValue || !Compare(issue.SLATimeLeftMinutes.Value, rule.IntValues, rule.Operator))
                    {
                        var value = string.Empty;
                         
                        if(issue.IsInSLA)
                            if (issue.SLATimeLeftMinutes.HasValue)
                                value = issue.SLATimeLeftMinutes.Value.ToString();

                        sLog.Log(rule, $"SLA time left didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {value}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        var value = string.Empty;
                         
                        if(issue.IsInSLA)
                            if (issue.SLATimeLeftMinutes.HasValue)
                                value = issue.SLATimeLeftMinutes.Value.ToString();

                        sLog.Log(rule, $"SLA time left matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {value}");
                    }
                }
                else if (rule.IsSLATimePassed)
                {
                    // Needs an SLA object, SLA membership and a time-passed value. Any of these
                    // missing fails the rule.
                    if (issue.SLA == null || !issue.IsInSLA || !issue.SLATimePassedMinutes.HasValue || !Compare(issue.SLATimePassedMinutes.Value, rule.IntValues, rule.Operator))
                    {
                        var value = string.Empty;

                        if (issue.SLA != null)
                            if (issue.IsInSLA)
                                if (issue.SLATimePassedMinutes.HasValue)
                                    value = issue.SLATimePassedMinutes.Value.ToString();

                        sLog.Log(rule, $"SLA time passed didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {value}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        var value = string.Empty;

                        if (issue.SLA != null)
                            if (issue.IsInSLA)
                                if (issue.SLATimePassedMinutes.HasValue)
                                    value = issue.SLATimePassedMinutes.Value.ToString();

                        sLog.Log(rule, $"SLA time passed matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {value}");
                    }
                }
                else if (rule.IsSLA)
                {
                    // No SLA becomes 0, so an Equal rule listing 0 matches issues without one.
                    if (!Compare(issue.Entity.SLAId.GetValueOrDefault(), rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Is SLA didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.SLAId.GetValueOrDefault()}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Is SLA matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.SLAId.GetValueOrDefault()}");
                    }
                }
                else if (rule.IsComment)
                {
                    // A comment-text condition fails outright when the run has no comment.
                    if (comment == null || !Compare(comment.Comment, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Comment didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(comment == null ? string.Empty : comment.Comment)}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Comment matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(comment == null ? string.Empty : comment.Comment)}");
                    }
                }
                else if (rule.IsCommented)
                {
                    // Compares whether a comment was passed in, as true or false, against the
                    // rule's values converted to booleans.
                    if (!Compare(!(comment == null), rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Commented didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {false}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Commented matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {true}");
                    }
                }
                else if (rule.IsCommentSource)
                {
                    // A null comment fails inside CheckCommentSource without a log line of its
                    // own.
                    if (!CheckCommentSource(comment, rule, ref sLog))
                    {
                        log = sLog.ToString();

                        return false;
                    }
                }
                else if (rule.IsCommentSourceType)
                {
                    // The null test comes first so the originator type is read only from a real
                    // comment.
                    if (comment == null || !Compare(comment.OriginatorType, rule.StringValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Comment source type didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(comment == null ? string.Empty : comment.OriginatorType.ToString())}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Comment source type matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {(comment == null ? string.Empty : comment.OriginatorType.ToString())}");
                    }
                }
                else if (rule.IsIssueState)
                {
                    // Only a rule with exactly one value is checked, and with none or several the
                    // rule passes without a log line. The operator is not consulted: "Created", in
                    // any case, needs issueCreated to be true, and any other single value needs it
                    // to be false.
                    if (rule.StringValues.Count == 1)
                    {
                        if (rule.StringValues[0].Equals("Created", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (!issueCreated)
                            {
                                sLog.Log(rule, $"Issue created didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {"Updated"}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Issue created matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {"Created"}");
                            }
                        }
                        else
                        {
                            if (issueCreated)
                            {
                                sLog.Log(rule, $"Issue updated didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {"Created"}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Issue updated matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {"Updated"}");
                            }
                        }
                    }
                }
                else if (rule.IsResource)
                {
                    // Resource ids use the list overload with the acting user's id, so the
                    // placeholder in the rule stands for that user. With no acting user, 0 is
                    // passed and the placeholder stays in the list unchanged.
                    if (!Compare(issue.Entity.GetResources(), rule.IntValues, rule.Operator, actionUser == null ? 0 : actionUser.Id))
                    {
                        sLog.Log(rule, $"Resources didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.GetResources().ToDelimited(",")}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Resources matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.GetResources().ToDelimited(",")}");
                    }
                }
                else if (rule.IsReportedBy)
                {
                    // The reporter uses the int overload with the same substitution, so a rule
                    // listing the placeholder matches issues reported by the acting user.
                    if (!Compare(issue.Entity.ReportedBy, rule.IntValues, rule.Operator, actionUser == null ? 0 : actionUser.Id))
                    {
                        sLog.Log(rule, $"Reported By didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ReportedBy}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Reported By matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.Entity.ReportedBy}");
                    }
                }
                else if (rule.IsUser)
                {
                    // Builds the acting user's group ids for this issue. Memberships with no
                    // project apply everywhere, and the others only when their project is the
                    // issue's project.
                    List<int> groupIds;

                    if (actionUser != null)
                    {
                        var memberships = actionUser.GetProjectGroups();

                        groupIds = memberships.FindAll(p =>
                        {
                            if (p.ProjectId != null)
                            {
                                return p.ProjectId == issue.Entity.ProjectId;
                            }

                            return true;
                        }).Select(g => g.ProjectGroupId).ToList();
                    }
                    else
                    {
                        groupIds = new List<int>();
                    }

                    // The ids 1 and 3 are appended on every run, with or without an acting user.
                    // The list passed on is therefore never empty, and under Equal a rule listing
                    // either id always matches.
                    groupIds.Add(1);
                    groupIds.Add(3);

                    if (!Compare(groupIds, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"User's group didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {groupIds.ToDelimited(",")}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"User's group matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {groupIds.ToDelimited(",")}");
                    }
                }
                else if (rule.IsOrganization)
                {
                    List<int> orgIds;

                    if (actionUser != null)
                    {
                        // Scans every cached organization for a member entry with the acting
                        // user's id. With no user the list is empty, which fails Equal unless the
                        // rule also lists nothing.
                        var orgs = GeminiApp.Cache().Organizations.FindAll(o => o.Members.Find(m => m.UserId == actionUser.Id) != null);

                        orgIds = orgs.Select(o => o.Id).ToList();
                    }
                    else
                    {
                        orgIds = new List<int>();
                    }

                    if (!Compare(orgIds, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"User's organization didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {orgIds.ToDelimited(",")}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"User's organization matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {orgIds.ToDelimited(",")}");
                    }
                }
                else if (rule.IsExcessTime)
                {
                    // Excess time and remaining time share the ExcessTimeOrTimeLeftMinutes value,
                    // and IsExcessTime tells which one it holds. Each branch first rejects the
                    // other case, then compares the minutes.
                    if (!issue.IsExcessTime)
                    {
                        sLog.Log(rule, "Issue didn't have excess time");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        if (!Compare(issue.ExcessTimeOrTimeLeftMinutes, rule.IntValues, rule.Operator))
                        {
                            sLog.Log(rule, $"Excess time didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.ExcessTimeOrTimeLeftMinutes}");

                            log = sLog.ToString();

                            return false;
                        }
                        else
                        {
                            sLog.Log(rule, $"Excess time matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.ExcessTimeOrTimeLeftMinutes}");
                        }
                    }
                }
                else if (rule.IsRemainingTime)
                {
                    // This branch is the inverse of the excess-time branch: it fails when the
                    // issue is over time and compares the same minute value otherwise.
                    if (issue.IsExcessTime)
                    {
                        sLog.Log(rule, "Issue didn't have remaining time");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        if (!Compare(issue.ExcessTimeOrTimeLeftMinutes, rule.IntValues, rule.Operator))
                        {
                            sLog.Log(rule, $"Remaining time didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.ExcessTimeOrTimeLeftMinutes}");

                            log = sLog.ToString();

                            return false;
                        }
                        else
                        {
                            sLog.Log(rule, $"Remaining time matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {issue.ExcessTimeOrTimeLeftMinutes}");
                        }
                    }
                }
                else if (rule.IsEstimatedTime)
                {
                    // The estimate is converted to minutes. For example, 2 hours 15 minutes gives
                    // 15 + 120 = 135.
                    int minute = issue.EstimatedMinutes + issue.EstimatedHours * 60;

                    if (!Compare(minute, rule.IntValues, rule.Operator))
                    {
                        sLog.Log(rule, $"Estimated time didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {minute}");

                        log = sLog.ToString();

                        return false;
                    }
                    else
                    {
                        sLog.Log(rule, $"Estimated time matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {minute}");
                    }
                }
                else if (rule.IsLoggedTime)
                {
                    // Logged time is converted to minutes the same way as the estimate above.
                    int minute = issue.LoggedMinutes + issue.LoggedHours * 60;

                    // A single rule value ending in % is a share of the estimate rather than a
                    // fixed number of minutes.
                    if (rule.StringValues.Count == 1 && rule.StringValues[0].EndsWith("%", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var containPercentRule = new List<int>();
                        // The threshold is whole minutes with integer division. An estimate of 2 h
                        // 30 m (150) and "80%" gives 150 * 80 / 100 = 120, and "33%" gives 4950 /
                        // 100 = 49. With no estimate the threshold is 0.
                        containPercentRule.Add((issue.EstimatedHours * 60 + issue.EstimatedMinutes) * rule.StringValues[0].Replace("%", "").ToInt() / 100);

                        // The computed threshold is the only right-hand value, so ordering
                        // operators compare logged minutes against it directly. For example, 105
                        // logged with LessThan 120 passes.
                        if (!Compare(minute, containPercentRule, rule.Operator))
                        {
                            sLog.Log(rule, $"Logged time didn't match using operator {rule.Operator}. Looked for {containPercentRule[0]} and found {minute}");

                            log = sLog.ToString();

                            return false;
                        }
                        else
                        {
                            sLog.Log(rule, $"Logged time matched using operator {rule.Operator}. Looked for {containPercentRule[0]} and found {minute}");
                        }
                    }
                    else
                    {

                        // Otherwise the rule's integer values are treated as minutes and compared
                        // directly with the logged total.
                        if (!Compare(minute, rule.IntValues, rule.Operator))
                        {
                            sLog.Log(rule, $"Logged time didn't match using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {minute}");

                            log = sLog.ToString();

                            return false;
                        }
                        else
                        {
                            sLog.Log(rule, $"Logged time matched using operator {rule.Operator}. Looked for {rule.IntValues.ToDelimited(",")} and found {minute}");
                        }
                    }
                }
                else if (rule.IsCustomField)
                {
                    // The field is looked up by the rule's field name. A null result fails the
                    // rule before the type code is read.
                    var cField = issue.CustomFields[rule.CustomFieldName];

                    if (cField == null)
                    {
                        sLog.Log(rule, $"Custom field didn't match as it was not found {rule.CustomFieldName}");

                        log = sLog.ToString();

                        return false;
                    }

                    // The type code picks the comparer. A code not listed below performs no check,
                    // so the rule passes without a log line.
                    switch (rule.CustomFieldType)
                    {
                        case "Y":
                            // The stored data is converted with ToBool and compared through the
                            // bool overload.
                            if (!Compare(cField.Entity.Data.ToBool(), rule.StringValues, rule.Operator))
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data.ToBool()}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data.ToBool()}");
                            }
                            break;

                        case "R":
                        case "T":
                        case "A":
                            // These codes use the case-insensitive substring text overload on the
                            // raw data.
                            if (!Compare(cField.Entity.Data, rule.StringValues, rule.Operator))
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data}");
                            }
                            break;
                        case "D":
                            // A missing date becomes DateTime.MinValue before the full DateTime
                            // comparison.
                            if (!Compare(cField.Entity.DateData.GetValueOrDefault(), rule.DateValues, rule.Operator))
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} didn't match using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(cField.Entity.DateData.HasValue ? cField.Entity.DateData.Value.ToString() : string.Empty)}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} matched using operator {rule.Operator}. Looked for {rule.DateValues.ToDelimited(",")} and found {(cField.Entity.DateData.HasValue ? cField.Entity.DateData.Value.ToString() : string.Empty)}");
                            }
                            break;
                        case "N":
                            // A missing number becomes 0 and is compared against the rule's double
                            // values.
                            if (!Compare(cField.Entity.NumericData.GetValueOrDefault(), rule.NumericValues, rule.Operator))
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} didn't match using operator {rule.Operator}. Looked for {rule.NumericValues.ToDelimited(",")} and found {(cField.Entity.NumericData.HasValue ? cField.Entity.NumericData.Value.ToString() : string.Empty)}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} matched using operator {rule.Operator}. Looked for {rule.NumericValues.ToDelimited(",")} and found {(cField.Entity.NumericData.HasValue ? cField.Entity.NumericData.Value.ToString() : string.Empty)}");
                            }
                            break;
                        case "L":
                        case "U":
                        case "V":
                        case "M":
                        case "C":
                            // Data for these codes goes through CompareFull, which splits it on
                            // '|' and matches entry by entry.
                            if (!CompareFull(cField.Entity.Data, rule.StringValues, rule.Operator))
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} didn't match using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data}");

                                log = sLog.ToString();

                                return false;
                            }
                            else
                            {
                                sLog.Log(rule, $"Custom field {cField.Name} matched using operator {rule.Operator}. Looked for {rule.StringValues.ToDelimited(",")} and found {cField.Entity.Data}");
                            }
                            break;
                    }
                }
            }

            // Every rule passed, so the full log, including each match line, is returned with
            // true.
            log = sLog.ToString();

            return true;
        }
    
        

    }
}
