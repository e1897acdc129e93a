/*
 * Turns a stored rule (a field name, an operator and a text value) into a CompiledRule that holds
 * parsed values for later matching, and at the same time writes matching search criteria into a
 * shared IssuesFilter. Compile records the rule's identity and operator, then CreateRule picks a
 * branch by the case-insensitive field name. Most branches call one of the lookup helpers, which
 * split a pipe-delimited value, trim each name and map it to ids or strings from GeminiApp's
 * cache. List and text fields narrow the filter only for Contains or Equal, while date fields also
 * turn greater-than and less-than into open-ended ranges. The same IssuesFilter instance is passed
 * to each call, so when several rules compile into one filter a later rule on the same property
 * overwrites the earlier one; custom fields append to a list instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Countersoft.Foundation.Commons.Core;
using Countersoft.Foundation.Commons.Entity;
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Infrastructure.Helpers;
using Countersoft.Gemini.Infrastructure.Managers;
using SLA.Models;

namespace SLA.Helpers
{
    /// <summary>
    /// Compiles a Rule into the CompiledRule that also has a filter object for searching
    /// </summary>
    public class RuleCompiler
    {
		/// <summary>
		/// Maps a pipe-separated list of labels to the ids of the meta entries whose Label matches,
		/// ignoring case. Every entry with an equal label contributes its id, and names with no
		/// match are dropped silently. For example "Open | Closed", against statuses labelled Open
		/// and Closed, gives their two ids in input order. An empty string gives an empty list, and
		/// null throws.
		/// </summary>
		public List<int> GetMeta<T>(string values, List<T> meta) where T : BaseMetaEntity
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			if (meta == null)
			{
				throw new ArgumentNullException("meta");
			}

			// The capacity is only a starting size; a name repeated in the input adds the same id
			// again and can grow the list past it.
			var newValues = new List<int>(meta.Count);
			foreach (
				var m in
					values.SplitIgnoreEmpty('|')
				          .Select(val => val)
				          .Where(val => val.HasValue()))
			{
				// Only spaces are stripped, and only from the input piece, not tabs; the stored
				// Label is compared as it stands.
				var found = meta.FindAll(p => p.Label.Equals(m.TrimEnd(' ').TrimStart(' '), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Same lookup as GetMeta, but against every SLA in the cache matched by Name; the result
		/// feeds the sla branch of CreateRule.
		/// </summary>
		public List<int> GetSLAs(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			var newValues = new List<int>();
			// The cached list is read once per call and then searched for each name.
			var all = GeminiApp.Cache().SLA.GetAll();
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				var found = all.FindAll(p => p.Name.Equals(val.TrimEnd(' ').TrimStart(' '), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Resolves project names to ids. Unlike GetMeta, both sides are trimmed with Trim, so
		/// surrounding whitespace of any kind is ignored on the stored name as well as on the
		/// input.
		/// </summary>
		public List<int> GetProjects(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			var all = GeminiApp.Cache().Projects.GetAll();
			var newValues = new List<int>(all.Count);
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				var found = all.FindAll(p => p.Name.Trim().Equals(val.Trim(), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Resolves project label names to label ids; the projectlabel branch of CreateRule then
		/// turns these into the ids of the projects that carry those labels.
		/// </summary>
		public List<int> GetProjectLabels(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			var all = GeminiApp.Cache().ProjectLabels.GetAll();
			var newValues = new List<int>(all.Count);
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				var found = all.FindAll(p => p.Name.Trim().Equals(val.Trim(), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Resolves component names to ids with the same trimmed, case-insensitive match as
		/// GetProjects.
		/// </summary>
		public List<int> GetComponents(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			var all = GeminiApp.Cache().Components.GetAll();
			var newValues = new List<int>(all.Count);
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				var found = all.FindAll(p => p.Name.Trim().Equals(val.Trim(), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Resolves version names to ids. The word None, in any case, adds 0 instead of a lookup,
		/// so "None|2.1" gives 0 followed by the id of every version named 2.1.
		/// </summary>
		public List<int> GetVersions(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			var all = GeminiApp.Cache().Versions.GetAll();
			var newValues = new List<int>(all.Count);
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				// The None test runs on the untrimmed piece, so " None " falls through to the name
				// lookup.
				if (val.Equals("None", StringComparison.InvariantCultureIgnoreCase))
				{
					newValues.Add(0);
				}
				else
				{
					var found = all.FindAll(p => p.Name.Trim().Equals(val.Trim(), StringComparison.InvariantCultureIgnoreCase));
					if (found.Count > 0)
					{
						newValues.AddRange(found.Select(p => p.Id));
					}
				}
			}
			return newValues;
		}

		/// <summary>
		/// Resolves visibility group names against the cached project groups, with the same
		/// trimmed, case-insensitive match.
		/// </summary>
		public List<int> GetVisibilityGroups(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}

			var all = GeminiApp.Cache().ProjectGroups.GetAll();
			var newValues = new List<int>(all.Count);
			foreach (var val in
				values.SplitIgnoreEmpty('|')
					  .Select(val => val)
					  .Where(val => val.HasValue()))
			{
				var found = all.FindAll(p => p.Name.Trim().Equals(val.Trim(), StringComparison.InvariantCultureIgnoreCase));
				if (found.Count > 0)
				{
					newValues.AddRange(found.Select(p => p.Id));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Splits without resolving anything: each non-empty piece is returned as written,
		/// untrimmed, using the given delimiter. For example "A|B" gives "A" and "B". Only null
		/// input throws.
		/// </summary>
		public List<string> GetStrings(string values, char delim = '|')
		{
			if (values == null)
			{
				throw new ArgumentNullException("values", "Error compiling rule values, null values supplied");
			}
			var newValues = new List<string>();
			foreach (var val in values.SplitIgnoreEmpty(delim))
			{
				if (val.HasValue())
				{
					newValues.Add(val);
				}
			}
			return newValues;
		}

		/// <summary>
		/// Expands custom field names into the values of their lookup lists. Only list or combo
		/// fields from the cache are considered. A name that matches two fields yields the values
		/// of both, in field order, and a name that matches none adds nothing.
		/// </summary>
		public List<string> GetSourceCF(string values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			//Get source custom field names
			var sourceCustomFields =
				 GeminiApp.Cache()
						  .CustomFields.FindAll(c => c.IsList || c.IsCombo);

			var newValues = new List<string>();
			foreach (string val in values.SplitIgnoreEmpty('|')
												  .Select(val => val)
												  .Where(val => val.HasValue()))
			{
				var foundCustomFields = sourceCustomFields.FindAll(c => c.Name.Equals(val.TrimEnd(' ').TrimStart(' '), StringComparison.InvariantCultureIgnoreCase));

				foreach (var found in foundCustomFields)
				{
					var customField = new CustomField(found);
					// When the field is not a static lookup, its data is loaded through the Gemini
					// context before every Value is collected from LookupData.
					if (!customField.IsStaticLookup)
					{
						customField.LookupData = GeminiApp.GeminiContext().CustomFields.LoadLookup(customField);
					}
					newValues.AddRange(customField.LookupData.Select(l => l.Value));
				}
			}
			return newValues;
		}

		/// <summary>
		/// Reads a duration in minutes. A value containing a colon goes through
		/// DateHelper.GetMinutes, and anything else is read as a whole number with ToInt. A null
		/// value throws from Contains before either path is taken.
		/// </summary>
		public int GetMinutes(string value)
		{
			if (value.Contains(':'))
				return DateHelper.GetMinutes(value);
			else
				return value.ToInt();
		}

		/// <summary>
		/// Entry point for one rule. It builds a CompiledRule holding the rule, the id and name of
		/// the owning RulesActions and the parsed operator, then lets CreateRule fill the values
		/// and both filters. A NullReferenceException raised inside is rethrown with the field name
		/// added and the original kept as the inner exception; other exceptions pass through
		/// unchanged.
		/// </summary>
		public CompiledRule Compile(RulesActions ra, Rule rule, IssuesFilter filter)
		{
			Trace.Assert(ra != null, "ra != null");
			Trace.Assert(rule != null, "rule != null");
			Trace.Assert(filter != null, "fiter != null");
			Trace.Assert(rule.Operator != null, "rule.Operator != null");

			var compiled = new CompiledRule();
			compiled.Rule = rule;
			compiled.RuleActionId = ra.Id;
			compiled.RuleName = ra.Name;
			// OperatorType.None is passed to ToEnum as the fallback value. An operator that ends
			// up as None sets no criterion in the operator-dependent branches below.
			compiled.Operator = rule.Operator.ToEnum(CompiledRule.OperatorType.None);

			try
			{
				CreateRule(rule, filter, compiled);
			}
			catch (NullReferenceException e)
			{
				throw new NullReferenceException("Null reference dealing with " + rule.Field, e);
			}
			return compiled;
		}

		/// <summary>
		/// Dispatches on rule.Field, compared ignoring case, through a chain of else-if tests,
		/// where the first match wins. An unknown field leaves compiled with only its identity and
		/// operator. Each branch sets one Is flag and stores parsed values in IntValues,
		/// DateValues, StringValues or NumericValues. For fields the search can use, it writes the
		/// criterion into compiled.Filter and then copies that value to the shared filter.
		/// </summary>
		private void CreateRule(Rule rule, IssuesFilter filter, CompiledRule compiled)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}
			if (compiled == null)
			{
				throw new ArgumentNullException("compiled");
			}
			Trace.Assert(rule.Field != null, "rule.Field != null");
			// Status, type, resolution, priority and severity all resolve labels through GetMeta.
			// The filter gets the resolved ids joined with pipes, so ids 3 and 7 become "3|7".
			if (rule.Field.Equals("status", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsStatus = true;
				compiled.IntValues.AddRange(GetMeta(rule.Value, GeminiApp.Cache().Meta.StatusGet()));
				// Any other operator keeps the ids in IntValues but adds nothing to either filter.
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Statuses = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Statuses = compiled.Filter.Statuses;
				}
			}
			else if (rule.Field.Equals("type", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsType = true;
				compiled.IntValues.AddRange(GetMeta(rule.Value, GeminiApp.Cache().Meta.TypeGet()));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Types = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Types = compiled.Filter.Types;
				}
			}
			else if (rule.Field.Equals("resolution", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsResolution = true;
				compiled.IntValues.AddRange(GetMeta(rule.Value, GeminiApp.Cache().Meta.ResolutionGet()));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Resolutions = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Resolutions = compiled.Filter.Resolutions;
				}
			}
			else if (rule.Field.Equals("priority", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsPriority = true;
				compiled.IntValues.AddRange(GetMeta(rule.Value, GeminiApp.Cache().Meta.PriorityGet()));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Priorities = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Priorities = compiled.Filter.Priorities;
				}
			}
			else if (rule.Field.Equals("component", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsComponent = true;
				// Components follow the same pattern but resolve names through GetComponents.
				compiled.IntValues.AddRange(GetComponents(rule.Value));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Components = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Components = compiled.Filter.Components;
				}
			}
			else if (rule.Field.Equals("version", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsVersion = true;
				// An id of 0 produced for None goes into the Versions filter like any other id.
				compiled.IntValues.AddRange(GetVersions(rule.Value));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Versions = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Versions = compiled.Filter.Versions;
				}
			}
			else if (rule.Field.Equals("projectlabel", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsProjectLabel = true;
				compiled.IntValues.AddRange(GetProjectLabels(rule.Value));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					// Label ids are translated into project ids: every cached project whose
					// LabelId is in IntValues is taken, and a project without a label is treated
					// as LabelId 0.
					compiled.Filter.Projects = GeminiApp.Cache().Projects.FindAll(p => compiled.IntValues.Contains(p.LabelId.GetValueOrDefault())).Select(p => p.Id).ToDelimited("|");
					//populate the filter
					filter.Projects = compiled.Filter.Projects;
				}
			}
			else if (rule.Field.Equals("project", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsProject = true;
				compiled.IntValues.AddRange(GetProjects(rule.Value));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					// This writes the same Projects property as the projectlabel branch, so
					// whichever of the two rules compiles last decides the project filter.
					compiled.Filter.Projects = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Projects = compiled.Filter.Projects;
				}
			}
			else if (rule.Field.Equals("visibilitygroups", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsVisibilityGroup = true;
				compiled.IntValues.AddRange(GetVisibilityGroups(rule.Value));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					// Visibility group ids go to the Visibility criterion in the same pipe-joined
					// form.
					compiled.Filter.Visibility = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Visibility = compiled.Filter.Visibility;
				}
			}
			else if (rule.Field.Equals("severity", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsSeverity = true;
				compiled.IntValues.AddRange(
					 GetMeta(rule.Value, GeminiApp.Cache().Meta.SeverityGet()));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Severities = compiled.IntValues.ToDelimited("|");
					//populate the filter
					filter.Severities = compiled.Filter.Severities;
				}
			}
			else if (rule.Field.Equals("startdate", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsStartDate = true;
				// A value that ParseDateString cannot turn into a date is stored as
				// default(DateTime), while the filter below keeps the raw text.
				compiled.DateValues.Add(ParseDateString.GetDateForString(rule.Value).GetValueOrDefault());
				// Equal and Contains set both ends of the range to the same text. GreaterThan and
				// GreaterThanOrEqual set only the start and clear the end, and LessThan and
				// LessThanOrEqual do the reverse. Strict and inclusive forms therefore give the
				// same filter range.
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.InitialStartDate = rule.Value;
					compiled.Filter.FinalStartDate = rule.Value;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.GreaterThan || compiled.Operator == CompiledRule.OperatorType.GreaterThanOrEqual)
				{
					compiled.Filter.InitialStartDate = rule.Value;
					compiled.Filter.FinalStartDate = String.Empty;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.LessThan || compiled.Operator == CompiledRule.OperatorType.LessThanOrEqual)
				{
					compiled.Filter.InitialStartDate = String.Empty;
					compiled.Filter.FinalStartDate = rule.Value;
				}
				//populate the filter
				filter.InitialStartDate = compiled.Filter.InitialStartDate;
				filter.FinalStartDate = compiled.Filter.FinalStartDate;
			}
			else if (rule.Field.Equals("duedate", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsDueDate = true;
				// Due dates use the same operator-to-range mapping as start dates.
				compiled.DateValues.Add(ParseDateString.GetDateForString(rule.Value).GetValueOrDefault());
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.InitialDueDate = rule.Value;
					compiled.Filter.FinalDueDate = rule.Value;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.GreaterThan || compiled.Operator == CompiledRule.OperatorType.GreaterThanOrEqual)
				{
					compiled.Filter.InitialDueDate = rule.Value;
					compiled.Filter.FinalDueDate = String.Empty;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.LessThan || compiled.Operator == CompiledRule.OperatorType.LessThanOrEqual)
				{
					compiled.Filter.InitialDueDate = String.Empty;
					compiled.Filter.FinalDueDate = rule.Value;
				}
				//populate the filter
				filter.InitialDueDate = compiled.Filter.InitialDueDate;
				filter.FinalDueDate = compiled.Filter.FinalDueDate;
			}
			else if (rule.Field.Equals("createddate", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsCreatedDate = true;
				// CreatedAfter is the lower bound and CreatedBefore the upper, so Equal sets both
				// to the same text, giving a range of one value.
				compiled.DateValues.Add(ParseDateString.GetDateForString(rule.Value).GetValueOrDefault());
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.CreatedAfter = rule.Value;
					compiled.Filter.CreatedBefore = rule.Value;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.GreaterThan || compiled.Operator == CompiledRule.OperatorType.GreaterThanOrEqual)
				{
					compiled.Filter.CreatedAfter = rule.Value;
					compiled.Filter.CreatedBefore = String.Empty;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.LessThan || compiled.Operator == CompiledRule.OperatorType.LessThanOrEqual)
				{
					compiled.Filter.CreatedAfter = String.Empty;
					compiled.Filter.CreatedBefore = rule.Value;
				}
				//populate the filter
				filter.CreatedAfter = compiled.Filter.CreatedAfter;
				filter.CreatedBefore = compiled.Filter.CreatedBefore;
			}
			else if (rule.Field.Equals("reviseddate", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsRevisedDate = true;
				// Revised dates map operators to RevisedAfter and RevisedBefore in the same way as
				// created dates.
				compiled.DateValues.Add(ParseDateString.GetDateForString(rule.Value).GetValueOrDefault());
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.RevisedAfter = rule.Value;
					compiled.Filter.RevisedBefore = rule.Value;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.GreaterThan || compiled.Operator == CompiledRule.OperatorType.GreaterThanOrEqual)
				{
					compiled.Filter.RevisedAfter = rule.Value;
					compiled.Filter.RevisedBefore = String.Empty;
				}
				else if (compiled.Operator == CompiledRule.OperatorType.LessThan || compiled.Operator == CompiledRule.OperatorType.LessThanOrEqual)
				{
					compiled.Filter.RevisedAfter = String.Empty;
					compiled.Filter.RevisedBefore = rule.Value;
				}
				//populate the filter
				filter.RevisedAfter = compiled.Filter.RevisedAfter;
				filter.RevisedBefore = compiled.Filter.RevisedBefore;
			}
			else if (rule.Field.Equals("emailscount", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsEmailsCount = true;
				// Email counts are parsed with ToIntList's default separator and stay in IntValues
				// only; neither filter is changed.
				compiled.IntValues.AddRange(rule.Value.ToIntList());
			}
			else if (rule.Field.Equals("title", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsTitle = true;
				// Title and description both write SearchKeywords, so a later rule of either kind
				// replaces the keywords set by an earlier one.
				compiled.StringValues.Add(rule.Value);
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.SearchKeywords = rule.Value;
					//populate the filter
					filter.SearchKeywords = compiled.Filter.SearchKeywords;
				}
			}
			else if (rule.Field.Equals("description", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsDescription = true;
				compiled.StringValues.Add(rule.Value);
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.SearchKeywords = rule.Value;
					//populate the filter
					filter.SearchKeywords = compiled.Filter.SearchKeywords;
				}
			}
			else if (rule.Field.Equals("source", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsSource = true;
				compiled.StringValues.AddRange(GetSourceCF(rule.Value));
				// The source filter takes a single string, so it is set only when the named fields
				// expand to exactly one lookup value. With several values, or none, only
				// StringValues is kept.
				if ((compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal) && compiled.StringValues.Count == 1)
				{
					compiled.Filter.Source = compiled.StringValues[0];
					//populate the filter
					filter.Source = compiled.Filter.Source;
				}
			}
			else if (rule.Field.Equals("sourcetype", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsSourceType = true;
				compiled.StringValues.AddRange(GetStrings(rule.Value));
				// At least one value is required, and only the first is converted to
				// IssueOriginatorType. So "A|B" filters on A alone, while both values stay in
				// StringValues.
				if ((compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal) && compiled.StringValues.Count >= 1)
				{
					compiled.Filter.SourceType = compiled.StringValues[0].ToEnum<IssueOriginatorType>();
					//populate the filter
					filter.SourceType = compiled.Filter.SourceType;
				}
			}
			else if (rule.Field.Equals("insla", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsInSLA = true;
				compiled.StringValues.Add(rule.Value);
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					// ToBool turns the rule text into the OnlySLAItems flag.
					compiled.Filter.OnlySLAItems = rule.Value.ToBool();
					//populate the filter
					filter.OnlySLAItems = compiled.Filter.OnlySLAItems;
				}
			}
			else if (rule.Field.Equals("slatimeleft", StringComparison.InvariantCultureIgnoreCase))
			{
				// Time-left and time-passed rules restrict the search to SLA items whatever the
				// operator is. Each stores one minute count from GetMinutes, for example "90" read
				// directly or a colon form converted by DateHelper.
				compiled.IsSLATimeLeft = true;
				compiled.IntValues.Add(GetMinutes(rule.Value));
				compiled.Filter.OnlySLAItems = true;
				//populate the filter
				filter.OnlySLAItems = true;
			}
			else if (rule.Field.Equals("slatimepassed", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsSLATimePassed = true;
				compiled.IntValues.Add(GetMinutes(rule.Value));
				compiled.Filter.OnlySLAItems = true;
				//populate the filter
				filter.OnlySLAItems = true;
			}
			else if (rule.Field.Equals("sla", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsSLA = true;
				// The resolved SLA ids go to IntValues, while OnlySLAItems is taken from the raw
				// text for every operator.
				compiled.IntValues.AddRange(GetSLAs(rule.Value));
				compiled.Filter.OnlySLAItems = rule.Value.ToBool(); //if sla is present, i.e. rule action invoked then this is true anyways
				//populate the filter
				filter.OnlySLAItems = compiled.Filter.OnlySLAItems;
			}
			else if (rule.Field.Equals("comment", StringComparison.InvariantCultureIgnoreCase))
			{
				// Comment, commented, comment source and comment source type rules only store
				// values and never touch either filter.
				compiled.IsComment = true;
				compiled.StringValues.Add(rule.Value);
			}
			else if (rule.Field.Equals("commented", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsCommented = true;
				compiled.StringValues.Add(rule.Value);
			}
			else if (rule.Field.Equals("commentsource", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsCommentSource = true;
				// Resolved the same way as source, but without the single-value filter step.
				compiled.StringValues.AddRange(GetSourceCF(rule.Value));
			}
			else if (rule.Field.Equals("commentsourcetype", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsCommentSourceType = true;
				compiled.StringValues.AddRange(GetStrings(rule.Value));
			}
			else if (rule.Field.Equals("issue", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsIssueState = true;
				// Issue state values are kept as written, split on pipes.
				compiled.StringValues.AddRange(GetStrings(rule.Value));
			}
			else if (rule.Field.Equals("resource", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsResource = true;
				// Resource ids are parsed on pipes for IntValues. The filter instead gets the raw
				// text with commas turned into pipes, so "4,9" becomes "4|9".
				compiled.IntValues.AddRange(rule.Value.ToIntList('|'));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					compiled.Filter.Resources = rule.Value.Replace(',', '|');
					//populate the filter
					filter.Resources = compiled.Filter.Resources;
				}
			}
			else if (rule.Field.Equals("reportedby", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsReportedBy = true;
				compiled.IntValues.AddRange(rule.Value.ToIntList('|'));
				if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
				{
					// The filter list is parsed with ToIntList's default separator, while
					// IntValues above was split on the pipe.
					compiled.Filter.ReportedBy = rule.Value.ToIntList();
					//populate the filter
					filter.ReportedBy = compiled.Filter.ReportedBy;
				}
			}
			else if (rule.Field.Equals("user", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsUser = true;
				// User and organization ids are kept for matching only; no filter criterion is
				// written.
				compiled.IntValues.AddRange(rule.Value.ToIntList('|'));
			}
			else if (rule.Field.Equals("organization", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsOrganization = true;
				compiled.IntValues.AddRange(rule.Value.ToIntList('|'));
			}
			else if (rule.Field.Equals("excesstime", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsExcessTime = true;
				// Excess, remaining and estimated time rules keep comma-separated integers in
				// IntValues and leave both filters unchanged.
				compiled.IntValues.AddRange(rule.Value.ToIntList(',', false));
			}
			else if (rule.Field.Equals("remainingtime", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsRemainingTime = true;
				compiled.IntValues.AddRange(rule.Value.ToIntList(',', false));
			}
			else if (rule.Field.Equals("estimatedtime", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsEstimatedTime = true;
				compiled.IntValues.AddRange(rule.Value.ToIntList(',', false));
			}
			else if (rule.Field.Equals("loggedtime", StringComparison.InvariantCultureIgnoreCase))
			{
				compiled.IsLoggedTime = true;
				// Logged time keeps the raw text in StringValues as well as the parsed integers.
				compiled.StringValues.Add(rule.Value);
				compiled.IntValues.AddRange(rule.Value.ToIntList(',', false));				
			}
			else if (rule.Field.StartsWith("cf_", StringComparison.InvariantCultureIgnoreCase))
			{
				// The field name is whatever follows the cf_ prefix, so cf_Region gives
				// CustomFieldName Region, which is looked up through a system CustomFieldManager.
				// An unknown name leaves only the flag and the name set, with no values and no
				// filter.
				compiled.IsCustomField = true;
				compiled.CustomFieldName = rule.Field.Substring(3);

				var projectCF = GeminiApp.GetManager<CustomFieldManager>("-2system");
				if (projectCF == null)
				{
					throw new Exception("Unable to create system custom field manager");
				}
				var cf = projectCF.Get(compiled.CustomFieldName);
				if (cf != null)
				{
					if (cf.Entity == null)
					{
						throw new Exception("Cf.Entity is null - " + compiled.CustomFieldName);
					}
					// The field's type code picks which value list receives the rule value. A type
					// not listed in the switch stores no value but still reaches the filter step
					// below.
					compiled.CustomFieldType = cf.Entity.Type;
					try
					{
						switch (cf.Entity.Type)
						{
							// text
							case "R":
							case "T":
							case "Y":
							case "A":
								if (compiled.StringValues == null)
									throw new Exception(
										"compiled string values is null for " + compiled.CustomFieldName);
								compiled.StringValues.Add(rule.Value);
								break;
							// date
							case "D":
								if (compiled.DateValues == null)
									throw new Exception("compiled date values is null for " + compiled.CustomFieldName);
								compiled.DateValues.Add(
									(ParseDateString.GetDateForString(rule.Value).GetValueOrDefault()));
								break;
							// numeric
							case "N":
								if (compiled.NumericValues == null)
									throw new Exception(
										"compiled numeric values is null for " + compiled.CustomFieldName);
								// The whole rule text is parsed as one number for a numeric field.
								compiled.NumericValues.Add(rule.Value.ToDouble());
								break;
							// lists
							case "L":
							case "U":
							case "V":
							case "M":
							case "C":
								if (compiled.StringValues == null)
									throw new Exception(
										"compiled string values is null for " + compiled.CustomFieldName);
								// List-type fields accept several pipe-separated choices, kept
								// untrimmed through GetStrings.
								compiled.StringValues.AddRange(GetStrings(rule.Value));
								break;
						}
					}
					catch (NullReferenceException e)
					{
						throw new NullReferenceException(
							 "Null reference in obtaining compiled string/numeric values", e);
					}
					// For Contains or Equal the criterion spans templates: every custom field
					// entity with the same name contributes its id followed by a pipe. So ids 12
					// and 15 give the key "12|15|".
					if (compiled.Operator == CompiledRule.OperatorType.Contains || compiled.Operator == CompiledRule.OperatorType.Equal)
					{
						var buffer = new StringBuilder();
						var allCF = projectCF.GetAll();
						foreach (var item in allCF.FindAll(c => c.Entity.Name.Equals(cf.Entity.Name)))
						{
							buffer.Append(item.Entity.Id);
							buffer.Append('|');
						}
						// Dates become a range from the value to itself, "X|X". When the value is
						// empty, the shared filter receives a fixed marker string, while
						// compiled.Filter keeps the plain form.
						if (cf.Entity.Type == "D")
						{
							//add to the filter
							compiled.Filter.CustomFieldsAcrossTemplates.Add(
								 new Pair<string, string>(buffer.ToString(), rule.Value + "|" + rule.Value));
							//add to the filter
							filter.CustomFieldsAcrossTemplates.Add(
								 new Pair<string, string>(buffer.ToString(), rule.Value.IsEmpty() ? "-|3" : rule.Value + "|" + rule.Value));
						}
						else if (cf.Entity.Type == "N")
						{
							try
							{
								// Numbers become a range from the value to the value plus one, so
								// 5 gives "5|6"; the upper end is written from the double sum.
								var tempDate = rule.Value.ToDouble() + 1;
								//add to the filter
								compiled.Filter.CustomFieldsAcrossTemplates.Add(
									 new Pair<string, string>(buffer.ToString(), rule.Value + "|" + tempDate));
								//add to the filter
								filter.CustomFieldsAcrossTemplates.Add(
									 new Pair<string, string>(buffer.ToString(), rule.Value.IsEmpty() ? "-|3" : rule.Value + "|" + tempDate));
							}
							catch (NullReferenceException e)
							{
								throw new NullReferenceException("Null error when compiling filter numeric value: " + rule.Value, e);
							}
						}
						else
						{
							// Any other type passes the rule text unchanged as the match value,
							// with the same empty-value marker in the shared filter.
							try
							{
								//add to the filter
								compiled.Filter.CustomFieldsAcrossTemplates.Add(
									 new Pair<string, string>(buffer.ToString(), rule.Value));
								//add to the filter
								filter.CustomFieldsAcrossTemplates.Add(
									 new Pair<string, string>(buffer.ToString(), rule.Value.IsEmpty() ? "-|3" : rule.Value));
							}
							catch (NullReferenceException e)
							{
								// Before rethrowing, the rule as JSON and the id buffer are
								// written to the debug log under the SLA category.
								new LogManager(projectCF).LogDebug("SLA", "Rule JSON Data "+rule.ToJson()+"<br />buffer:"+buffer);
								throw new NullReferenceException("Null error when compiling filter value: " + rule.Value, e);
							}
						}
					}
				}
			}
		}
	}
}
