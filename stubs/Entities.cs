// Stand-in for Gemini's own code (Countersoft.Gemini.Commons entities): written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using Countersoft.Foundation.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;

namespace Countersoft.Gemini.Commons.Entity
{
    public enum IssueOriginatorType
    {
        None,
        Email
    }

    public class BaseMetaEntity
    {
        public int Id { get; set; }

        public string Label { get; set; }

        public int TemplateId { get; set; }
    }

    public class Issue
    {
        public int Id { get; set; }

        public int ProjectId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int StatusId { get; set; }

        public int TypeId { get; set; }

        public int PriorityId { get; set; }

        public int SeverityId { get; set; }

        public int ResolutionId { get; set; }

        public int Visibility { get; set; }

        public int? FixedInVersionId { get; set; }

        public int ReportedBy { get; set; }

        public string OriginatorData { get; set; }

        public IssueOriginatorType OriginatorType { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? DueDate { get; set; }

        public DateTime Created { get; set; }

        public DateTime Revised { get; set; }

        public int PercentComplete { get; set; }

        public int EstimatedHours { get; set; }

        public int EstimatedMinutes { get; set; }

        public int LoggedHours { get; set; }

        public int LoggedMinutes { get; set; }

        public int? SLAId { get; set; }

        public int? SLAStatus { get; set; }

        public int? SLAStatusTimePassed { get; set; }

        public DateTime? SLAStatusDate { get; set; }

        public int? SLAResolution { get; set; }

        public DateTime? SLAResolutionDate { get; set; }

        public List<int> Components { get; set; } = new List<int>();

        public List<int> Resources { get; set; } = new List<int>();

        public List<int> Watchers { get; set; } = new List<int>();

        public List<int> GetComponents() => new List<int>(Components);

        public void AddComponent(int componentId) => AddMissing(new List<int> { componentId }, Components);

        public List<int> GetResources() => new List<int>(Resources);

        public void AddResource(int userId) => AddMissing(new List<int> { userId }, Resources);

        public void ClearResources() => Resources.Clear();

        public List<int> GetWatchers() => new List<int>(Watchers);

        public void AddWatcher(int userId) => AddMissing(new List<int> { userId }, Watchers);

        public void AddWatchers(List<int> userIds) => AddMissing(userIds, Watchers);

        static void AddMissing(List<int> ids, List<int> to) => to.AddRange(ids.Where(id => !to.Contains(id)).Distinct().ToList());
    }

    public class IssueComment
    {
        public int IssueId { get; set; }

        public int UserId { get; set; }

        public string Comment { get; set; }

        public string OriginatorData { get; set; }

        public IssueOriginatorType OriginatorType { get; set; }
    }

    public class IssuesFilter
    {
        public bool IncludeClosed { get; set; }

        public bool OnlySLAItems { get; set; }

        public string Projects { get; set; }

        public string Statuses { get; set; }

        public string Types { get; set; }

        public string Resolutions { get; set; }

        public string Priorities { get; set; }

        public string Severities { get; set; }

        public string Components { get; set; }

        public string Versions { get; set; }

        public string Visibility { get; set; }

        public string Resources { get; set; }

        public List<int> ReportedBy { get; set; }

        public string InitialStartDate { get; set; }

        public string FinalStartDate { get; set; }

        public string InitialDueDate { get; set; }

        public string FinalDueDate { get; set; }

        public string CreatedAfter { get; set; }

        public string CreatedBefore { get; set; }

        public string RevisedAfter { get; set; }

        public string RevisedBefore { get; set; }

        public string SearchKeywords { get; set; }

        public string Source { get; set; }

        public IssueOriginatorType? SourceType { get; set; }

        public List<Pair<string, string>> CustomFieldsAcrossTemplates { get; set; } = new List<Pair<string, string>>();
    }

    public class IssueWidgetData<T>
    {
        public int IssueId { get; set; }

        public string AppId { get; set; }

        public string ControlId { get; set; }

        public T Value { get; set; }
    }

    public class User
    {
        public int Id { get; set; }

        public string Username { get; set; }

        public string Firstname { get; set; }

        public string Fullname => Firstname;

        public string Email { get; set; }

        public bool Active { get; set; }

        public string Timezone { get; set; }

        public string Language { get; set; }

        public string Url { get; set; }

        public List<ProjectGroupMember> GetProjectGroups()
        {
            return GeminiApp.Cache().ProjectGroups.GetAll()
                .SelectMany(g => g.Members.Where(m => m.UserId == Id).Select(m => new ProjectGroupMember { UserId = Id, ProjectId = m.ProjectId, ProjectGroupId = g.Id }))
                .ToList();
        }
    }

    public class Project
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public int TemplateId { get; set; }

        public int? LabelId { get; set; }
    }

    public class ProjectLabel
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class Component
    {
        public int Id { get; set; }

        public int ProjectId { get; set; }

        public string Name { get; set; }
    }

    public class Version
    {
        public int Id { get; set; }

        public int ProjectId { get; set; }

        public string Name { get; set; }
    }

    public class Organization
    {
        public int Id { get; set; }

        public List<OrganizationMember> Members { get; set; } = new List<OrganizationMember>();
    }

    public class OrganizationMember
    {
        public int UserId { get; set; }
    }

    public class CustomField
    {
        public CustomField()
        {
        }

        public CustomField(CustomField other)
        {
            Id = other.Id;
            Name = other.Name;
            Type = other.Type;
            IsList = other.IsList;
            IsCombo = other.IsCombo;
            IsStaticLookup = other.IsStaticLookup;
            LookupData = new List<Pair<string, string>>(other.LookupData);
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public bool IsList { get; set; }

        public bool IsCombo { get; set; }

        public bool IsStaticLookup { get; set; }

        public List<Pair<string, string>> LookupData { get; set; } = new List<Pair<string, string>>();
    }

    public class CustomFieldData
    {
        public int CustomFieldId { get; set; }

        public string Data { get; set; }

        public double? NumericData { get; set; }

        public DateTime? DateData { get; set; }

        public string Tag { get; set; }
    }
}

namespace Countersoft.Gemini.Commons.Entity.Security
{
    public class ProjectGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<ProjectGroupMember> Members { get; set; } = new List<ProjectGroupMember>();

        public List<ProjectGroupMember> MembersForProject(int projectId)
        {
            return Members.FindAll(m => m.ProjectId == null || m.ProjectId == projectId);
        }
    }

    public class ProjectGroupMember
    {
        public int UserId { get; set; }

        public int? ProjectId { get; set; }

        public int ProjectGroupId { get; set; }
    }
}

namespace Countersoft.Gemini.Commons.Entity.SLA
{
    public class RulesActions
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int? SLAId { get; set; }

        public int Sequence { get; set; }

        public bool Enabled { get; set; }

        public bool OnBeforeCreate { get; set; }

        public bool OnBeforeUpdate { get; set; }

        public bool OnAfterCreate { get; set; }

        public bool OnAfterUpdate { get; set; }

        public bool OnTimer { get; set; }

        public bool OneTimeAction { get; set; }

        public bool StopProcessing { get; set; }

        public List<Rule> Rules { get; set; } = new List<Rule>();

        public List<Action> Actions { get; set; } = new List<Action>();
    }

    public class Rule
    {
        public string Field { get; set; }

        public string Operator { get; set; }

        public string Value { get; set; }

        public List<int> ProjectId { get; set; } = new List<int>();
    }

    public class Action
    {
        public ActionType Type { get; set; }

        public List<string> Parameters { get; set; } = new List<string>();

        public enum ActionType
        {
            Notification,
            Field,
            CustomField,
            SwitchSLA,
            PauseClock,
            StopClock,
            ResumeClock,
            ResetClock,
            Veto
        }
    }

    public class SLAData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Sequence { get; set; }

        // Minutes the SLA allows.
        public int Time { get; set; }

        public int? EntryRules { get; set; }

        public int? PauseRules { get; set; }

        public int? ResumeRules { get; set; }

        public int? StopRules { get; set; }
    }
}

namespace Countersoft.Gemini.Commons.Meta
{
    public class Status : Entity.BaseMetaEntity
    {
    }

    public class IssueType : Entity.BaseMetaEntity
    {
    }

    public class Priority : Entity.BaseMetaEntity
    {
    }

    public class Severity : Entity.BaseMetaEntity
    {
    }

    public class Resolution : Entity.BaseMetaEntity
    {
    }
}
