/*
 * Holds one condition of a rule set in pre-processed form: the source Rule, a comparison operator,
 * the raw value, typed value lists, and boolean flags plus custom-field name and type that mark
 * which issue attribute is compared. A rule set's list of these is passed to RuleRunner.Run by the
 * timer job, which returns whether an issue passes. The constructor makes sure the value lists and
 * filter are never null.
 */
using System.Collections.Generic;

using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;

namespace SLA.Models
{
    public class CompiledRule
    {
        #region Properties

        public Rule Rule;

        public string RuleName;

        public int RuleActionId;

        public OperatorType Operator { get; set; }

        /// <summary>
        /// Value as held by the condition; the typed lists below hold values by kind.
        /// </summary>
        public object Value { get; set; }

        public bool IsType;

        public bool IsStatus;

        public bool IsResolution;

        public bool IsPriority;

        public bool IsSeverity;

        public bool IsStartDate;

        public bool IsDueDate;

        public bool IsEmailsCount;

        public bool IsTitle;

        public bool IsDescription;

        public bool IsSource;

        public bool IsSourceType;

        public bool IsProject;

        public bool IsInSLA { get; set; }

        public bool IsSLATimePassed { get; set; }

        public bool IsSLATimeLeft { get; set; }

        public bool IsSLA { get; set; }

        public List<int> IntValues { get; set; }

        public List<double> NumericValues { get; set; }

        public List<System.DateTime> DateValues { get; set; }

        public List<string> StringValues { get; set; }

        public bool IsComment { get; set; }

        public bool IsCommented { get; set; }

        public bool IsCommentSource { get; set; }

        public bool IsCommentSourceType { get; set; }

        public bool IsIssueState { get; set; }

        public bool IsResource { get; set; }

        public bool IsReportedBy { get; set; }

        public bool IsUser { get; set; }

        public bool IsOrganization { get; set; }

        public bool IsExcessTime { get; set; }

        public bool IsEstimatedTime { get; set; }

        public bool IsLoggedTime { get; set; }

        public bool IsRemainingTime { get; set; }

        public bool IsCreatedDate { get; set; }

        public bool IsRevisedDate { get; set; }

        public bool IsComponent { get; set; }

        public bool IsVersion { get; set; }

        public bool IsProjectLabel { get; set; }

        public bool IsVisibilityGroup { get; set; }

        public bool IsCustomField { get; set; }

        public string CustomFieldName { get; set; }

        public string CustomFieldType { get; set; }

        public IssuesFilter Filter { get; set; }
        #endregion

        /// <summary>
        /// Starts every value list and the filter empty rather than null, so code building a
        /// condition can append values and callers can iterate them without null checks.
        /// </summary>
        public CompiledRule()
        {
            IntValues = new List<int>();
            NumericValues = new List<double>();
            DateValues = new List<System.DateTime>();
            StringValues = new List<string>();
            Filter = new IssuesFilter();
        }

        /// <summary>
        /// Comparison used by the condition; None is the enum's zero value, so a new CompiledRule
        /// has no operator until one is assigned.
        /// </summary>
        public enum OperatorType
        {
            None,
            Equal,
            LessThan,
            LessThanOrEqual,
            GreaterThan,
            GreaterThanOrEqual,
            Contains,
            NotEqual
        }
    }
}
