/*
 * Reads one JSON description of a Gemini host (settings, users, issue metadata, projects, SLAs,
 * rules, alert templates, translations, issues and a list of events) and installs it into Gemini's
 * global state. Read deserializes the file with the shared Options. Load must then run before
 * anything reads GeminiApp's cache, because it swaps in the file's lists, config, alert templates
 * and translations. Load then resolves each issue's SLA from that cache and stores the issue in a
 * new IssueManager, which it returns. HostEvent holds one entry of the event list that the caller
 * replays.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Dto.System;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Commons.Entity.SLA;
using Countersoft.Gemini.Commons.Meta;
using Countersoft.Gemini.Contracts.Business;
using Countersoft.Gemini.Infrastructure.Managers;
using Unity;

namespace SLA.Example
{
    // The host's data as Gemini holds it, and the events it fires, read from one JSON file.
    public class HostFile
    {
        /// <summary>
        /// Property names match without regard to case, so "users" fills Users, and enum values may
        /// be written as their member names.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Each section starts with an empty default, so a section left out of the file gives Load
        /// an empty list rather than null.
        /// </summary>
        public GeminiConfiguration Settings { get; set; } = new GeminiConfiguration();

        public List<User> Users { get; set; } = new List<User>();

        public List<Status> Statuses { get; set; } = new List<Status>();

        public List<IssueType> Types { get; set; } = new List<IssueType>();

        public List<Priority> Priorities { get; set; } = new List<Priority>();

        public List<Severity> Severities { get; set; } = new List<Severity>();

        public List<Resolution> Resolutions { get; set; } = new List<Resolution>();

        public List<Project> Projects { get; set; } = new List<Project>();

        public List<ProjectLabel> ProjectLabels { get; set; } = new List<ProjectLabel>();

        public List<Component> Components { get; set; } = new List<Component>();

        public List<Version> Versions { get; set; } = new List<Version>();

        public List<CustomField> CustomFields { get; set; } = new List<CustomField>();

        public List<ProjectGroup> ProjectGroups { get; set; } = new List<ProjectGroup>();

        public List<Organization> Organizations { get; set; } = new List<Organization>();

        public List<SLAData> SLAs { get; set; } = new List<SLAData>();

        public List<RulesActions> RulesActions { get; set; } = new List<RulesActions>();

        public List<AlertTemplate> AlertTemplates { get; set; } = new List<AlertTemplate>();

        // language -> key -> text
        public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The SLA on each of these issues is overwritten by Load from the cache, using the
        /// entity's SLAId.
        /// </summary>
        public List<IssueDto> Issues { get; set; } = new List<IssueDto>();

        /// <summary>
        /// Replayed by the caller in list order, each event seeing the effects of the ones before
        /// it.
        /// </summary>
        public List<HostEvent> Events { get; set; } = new List<HostEvent>();

        /// <summary>
        /// Reads the whole file into memory; a missing file or malformed JSON throws rather than
        /// returning a partial host.
        /// </summary>
        public static HostFile Read(string path) => JsonSerializer.Deserialize<HostFile>(File.ReadAllText(path), Options);

        // Hands the data to Gemini's caches, settings and services, and the issues to the issue manager.
        public IssueManager Load()
        {
            // Each assignment below replaces the cache's collection for one kind of data with the
            // list read from the file.
            var cache = GeminiApp.Cache();

            GeminiApp.Config = Settings;
            cache.Users.Items = Users;
            cache.Meta.Statuses = Statuses;
            cache.Meta.Types = Types;
            cache.Meta.Priorities = Priorities;
            cache.Meta.Severities = Severities;
            cache.Meta.Resolutions = Resolutions;
            cache.Projects.Items = Projects;
            cache.ProjectLabels.Items = ProjectLabels;
            cache.Components.Items = Components;
            cache.Versions.Items = Versions;
            cache.CustomFields.Items = CustomFields;
            cache.ProjectGroups.Items = ProjectGroups;
            cache.Organizations.Items = Organizations;
            cache.SLA.Items = SLAs;
            cache.RulesActions.Items = RulesActions;
            // Alert templates reach the rest of the app through the Unity container, registered as
            // one instance so every resolve of IAlertTemplates gets this manager.
            GeminiApp.Container.RegisterInstance<IAlertTemplates>(new AlertTemplateManager { Templates = AlertTemplates });
            TranslationManager.Instance.Translations = Translations;

            var manager = new IssueManager();

            foreach (var issue in Issues)
            {
                // Needs cache.SLA to be filled first, which happens above. A missing SLAId becomes
                // 0 through GetValueOrDefault, so such an issue looks up SLA id 0.
                issue.SLA = cache.SLA.Get(issue.Entity.SLAId.GetValueOrDefault());
                manager.Update(issue);
            }

            return manager;
        }
    }

    /// <summary>
    /// One replayed host action. Kind decides which other fields are used: create and update read
    /// Issue, comment reads Comment, schedule reads Minutes, and timer reads none of them.
    /// </summary>
    public class HostEvent
    {
        // create, update, comment, timer or schedule
        public string Kind { get; set; }

        // the acting user's id
        public int User { get; set; }

        public IssueDto Issue { get; set; }

        public IssueComment Comment { get; set; }

        /// <summary>
        /// The new timer interval in minutes, used only by schedule events.
        /// </summary>
        public int Minutes { get; set; }
    }
}
