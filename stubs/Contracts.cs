// Stand-in for Gemini's own code (Countersoft.Gemini.Contracts): written from its callers in src/.
// The stores keep what is saved, in memory.
using System;
using System.Collections.Generic;
using Countersoft.Foundation.Commons.Entity;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Dto.System;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Commons.Meta;

namespace Countersoft.Gemini.Contracts
{
    public class GeminiContext
    {
        public IssueWidgetStore IssueWidgetStore { get; } = new IssueWidgetStore();

        public IGlobalConfigurationWidgetStore GlobalConfigurationWidgetStore { get; } = new GlobalConfigurationWidgetStore();

        public CustomFieldStore CustomFields { get; } = new CustomFieldStore();
    }

    public class UserContext
    {
        public UserDto User { get; set; } = new UserDto(new User());
    }

    public class IssueWidgetStore
    {
        readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public IssueWidgetData<T> Get<T>(int issueId, string appId, string controlId)
        {
            return _data.TryGetValue($"{issueId}|{appId}|{controlId}", out var data) ? data as IssueWidgetData<T> : null;
        }

        public void Save<T>(IssueWidgetData<T> data)
        {
            _data[$"{data.IssueId}|{data.AppId}|{data.ControlId}"] = data;
        }
    }

    public interface IGlobalConfigurationWidgetStore
    {
        GlobalConfigurationWidgetData<T> Get<T>(string appId);

        void Save<T>(string appId, T value);
    }

    public class GlobalConfigurationWidgetData<T>
    {
        public T Value { get; set; }
    }

    public class GlobalConfigurationWidgetStore : IGlobalConfigurationWidgetStore
    {
        readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public GlobalConfigurationWidgetData<T> Get<T>(string appId)
        {
            return _data.TryGetValue(appId, out var value) && value is T typed ? new GlobalConfigurationWidgetData<T> { Value = typed } : null;
        }

        public void Save<T>(string appId, T value)
        {
            _data[appId] = value;
        }
    }

    public class CustomFieldStore
    {
        // Gemini loads a non-static lookup from its source; here the source is the cached field's own list.
        public List<Pair<string, string>> LoadLookup(CustomField field)
        {
            var found = GeminiApp.Cache().CustomFields.Get(field.Id);

            return found == null ? new List<Pair<string, string>>() : new List<Pair<string, string>>(found.LookupData);
        }
    }
}

namespace Countersoft.Gemini.Contracts.Business
{
    public interface IAlertTemplates
    {
        List<AlertTemplate> GetAll();
    }
}

namespace Countersoft.Gemini.Contracts.Caching
{
    public class CachedList<T>
    {
        readonly Func<T, int> _id;
        List<T> _items = new List<T>();

        public CachedList(Func<T, int> id)
        {
            _id = id;
        }

        public DateTime LastRefreshUTC { get; private set; } = DateTime.UtcNow;

        // The host replaces the data here; the refresh time moves on so that the app recompiles.
        public List<T> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<T>();
                LastRefreshUTC = DateTime.UtcNow;
            }
        }

        public List<T> GetAll() => new List<T>(_items);

        public T Get(int id) => _items.Find(i => _id(i) == id);

        public T Find(Predicate<T> match) => _items.Find(match);

        public List<T> FindAll(Predicate<T> match) => _items.FindAll(match);
    }

    public class MetaCache
    {
        public List<Status> Statuses { get; set; } = new List<Status>();

        public List<IssueType> Types { get; set; } = new List<IssueType>();

        public List<Priority> Priorities { get; set; } = new List<Priority>();

        public List<Severity> Severities { get; set; } = new List<Severity>();

        public List<Resolution> Resolutions { get; set; } = new List<Resolution>();

        public List<Status> StatusGet() => new List<Status>(Statuses);

        public List<IssueType> TypeGet() => new List<IssueType>(Types);

        public List<Priority> PriorityGet() => new List<Priority>(Priorities);

        public List<Severity> SeverityGet() => new List<Severity>(Severities);

        public List<Resolution> ResolutionGet() => new List<Resolution>(Resolutions);
    }

    public class GeminiCache
    {
        public CachedList<User> Users { get; } = new CachedList<User>(u => u.Id);

        public CachedList<Project> Projects { get; } = new CachedList<Project>(p => p.Id);

        public CachedList<ProjectLabel> ProjectLabels { get; } = new CachedList<ProjectLabel>(l => l.Id);

        public CachedList<ProjectGroup> ProjectGroups { get; } = new CachedList<ProjectGroup>(g => g.Id);

        public CachedList<Organization> Organizations { get; } = new CachedList<Organization>(o => o.Id);

        public CachedList<Component> Components { get; } = new CachedList<Component>(c => c.Id);

        public CachedList<Commons.Entity.Version> Versions { get; } = new CachedList<Commons.Entity.Version>(v => v.Id);

        public CachedList<CustomField> CustomFields { get; } = new CachedList<CustomField>(c => c.Id);

        public CachedList<SLAData> SLA { get; } = new CachedList<SLAData>(s => s.Id);

        public CachedList<RulesActions> RulesActions { get; } = new CachedList<RulesActions>(r => r.Id);

        public MetaCache Meta { get; } = new MetaCache();
    }
}
