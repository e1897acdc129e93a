// Stand-in for Gemini's own code (Countersoft.Gemini.Infrastructure): written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Dto.System;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Contracts;
using Countersoft.Gemini.Contracts.Business;

namespace Countersoft.Gemini.Infrastructure.Managers
{
    public abstract class BaseManager
    {
        public GeminiContext GeminiContext { get; set; } = GeminiApp.GeminiContext();

        public UserContext UserContext { get; set; } = new UserContext();
    }

    // Holds the host's issues: a read hands out copies, and only Update saves a change.
    public class IssueManager : BaseManager
    {
        readonly List<IssueDto> _issues = new List<IssueDto>();

        public List<IssueDto> GetFiltered(IssuesFilter filter)
        {
            return _issues.FindAll(i => !filter.OnlySLAItems || i.Entity.SLAId.GetValueOrDefault() > 0).ConvertAll(Copy);
        }

        public void Update(Issue issue, bool raiseEvents)
        {
            var held = _issues.Find(i => i.Id == issue.Id);

            if (held != null)
            {
                held.Entity = Copy(issue);
            }
        }

        public IssueDto Update(IssueDto issue)
        {
            var index = _issues.FindIndex(i => i.Id == issue.Id);

            if (index < 0)
            {
                _issues.Add(Copy(issue));
            }
            else
            {
                _issues[index] = Copy(issue);
            }

            return issue;
        }

        static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }

    public class ItemFilterManager : BaseManager
    {
        public ItemFilterManager(BaseManager manager)
        {
        }
    }

    public class CustomFieldManager : BaseManager
    {
        public CustomFieldDto Get(string name)
        {
            var found = GeminiApp.Cache().CustomFields.Find(c => c.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

            return found == null ? null : new CustomFieldDto { Entity = found };
        }

        public List<CustomFieldDto> GetAll()
        {
            return GeminiApp.Cache().CustomFields.GetAll().ConvertAll(c => new CustomFieldDto { Entity = c });
        }
    }

    public class LogManager
    {
        public LogManager(BaseManager manager)
        {
        }

        public void LogDebug(string category, string text)
        {
            Extensibility.LogService.Logger.LogDebug(category, text);
        }
    }

    public class TranslationManager
    {
        public static TranslationManager Instance { get; } = new TranslationManager();

        // language -> key -> text, as the host has them
        public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        public string GetContent(string key, string defaultValue, string language)
        {
            if (language != null && Translations.TryGetValue(language, out var texts) && texts.TryGetValue(key, out var text))
            {
                return text;
            }

            return defaultValue;
        }
    }

    public class AlertTemplateManager : IAlertTemplates
    {
        public List<AlertTemplate> Templates { get; set; } = new List<AlertTemplate>();

        public List<AlertTemplate> GetAll() => new List<AlertTemplate>(Templates);
    }
}

namespace Countersoft.Gemini.Infrastructure.Helpers
{
    public static class DateHelper
    {
        // "h:mm" -> minutes
        public static int GetMinutes(string value)
        {
            var parts = value.Split(':');

            return parts[0].ToInt() * 60 + parts[1].ToInt();
        }
    }
}

namespace Countersoft.Gemini.Infrastructure.TimerJobs
{
    public class TimerJobSchedule
    {
        public TimerJobSchedule(int minutes)
        {
            Minutes = minutes;
        }

        // Gemini runs the job every this many minutes.
        public int Minutes { get; set; }
    }

    public abstract class TimerJob
    {
        public abstract bool Run(Managers.IssueManager issueManager);

        public abstract void Shutdown();

        public abstract TimerJobSchedule GetInterval(IGlobalConfigurationWidgetStore dataStore);

        public abstract void SetInterval(IGlobalConfigurationWidgetStore dataStore, TimerJobSchedule schedule);
    }
}
