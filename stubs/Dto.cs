// Stand-in for Gemini's own code (Countersoft.Gemini.Commons.Dto): written from its callers in src/.
// What the Issue entity holds is read from it; the values Gemini computes (time left, excess time, ...)
// are plain properties that the host fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.SLA;

namespace Countersoft.Gemini.Commons.Dto
{
    public class IssueDto
    {
        public Issue Entity { get; set; } = new Issue();

        public int Id => Entity.Id;

        public string Title => Entity.Title;

        public Project Project => GeminiApp.Cache().Projects.Get(Entity.ProjectId);

        public string IssueKey => $"{Project?.Code}-{Id}";

        public SLAData SLA { get; set; }

        public bool IsInSLA { get; set; }

        public int? SLATimeLeftMinutes { get; set; }

        public int? SLATimePassedMinutes { get; set; }

        public bool IsExcessTime { get; set; }

        public int ExcessTimeOrTimeLeftMinutes { get; set; }

        public int EstimatedHours => Entity.EstimatedHours;

        public int EstimatedMinutes => Entity.EstimatedMinutes;

        public int LoggedHours => Entity.LoggedHours;

        public int LoggedMinutes => Entity.LoggedMinutes;

        public List<IssueCommentDto> Comments { get; set; } = new List<IssueCommentDto>();

        public List<UserDto> Resources => Users(Entity.Resources).ConvertAll(u => new UserDto(u));

        public List<User> Watchers => Users(Entity.Watchers);

        public CustomFieldDataList CustomFields { get; set; } = new CustomFieldDataList();

        static List<User> Users(List<int> ids) => ids.Select(GeminiApp.Cache().Users.Get).Where(u => u != null).ToList();
    }

    public class UserDto
    {
        public UserDto(User user)
        {
            Entity = user;
        }

        public User Entity { get; set; }
    }

    public class IssueCommentDto
    {
        public IssueComment Entity { get; set; }
    }

    public class CustomFieldDto
    {
        public CustomField Entity { get; set; }
    }

    public class CustomFieldDataDto
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public CustomFieldData Entity { get; set; } = new CustomFieldData();

        // List values are kept as "a|b|"; shown as "a, b".
        public string FormattedData => string.Join(", ", (Entity.Data ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries));
    }

    public class CustomFieldDataList : List<CustomFieldDataDto>
    {
        public CustomFieldDataDto this[string name] => Find(c => string.Equals(c.Name, name, StringComparison.InvariantCultureIgnoreCase));
    }
}

namespace Countersoft.Gemini.Commons.Dto.System
{
    public class AlertTemplate
    {
        public int Id { get; set; }

        public string Subject { get; set; }

        public string Content { get; set; }
    }
}
