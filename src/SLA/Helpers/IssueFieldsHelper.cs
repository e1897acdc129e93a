/*
 * Static helpers that apply one rule action to the issue carried by IssueDtoEventArgs, each taking
 * the action's parameter list and returning whether the issue entity was modified. Most read the
 * target value from parameters[1], while SwitchSLA and CustomField also use parameters[0]. Labels
 * and names are resolved through the GeminiApp cache (template metadata, project components and
 * versions, users, custom field definitions), and failed lookups are logged under "Rules and
 * Actions". The SLA clock methods share one encoding in Entity.SLAStatus: 3 when an SLA starts or
 * is reset, 998 paused, 999 stopped, and null after resuming.
 */
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Meta;
using Countersoft.Gemini.Extensibility.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SLA.Helpers
{
    public static class IssueFieldsHelper
    {
        /// <summary>
        /// Sets the status whose label matches parameters[1] case-insensitively among statuses of
        /// the issue's project template. Returns false if no such status exists or the issue
        /// already has it.
        /// </summary>
        public static bool Status(IssueDtoEventArgs args, List<string> parameters)
        {
            var status = GeminiApp.Cache().Meta.StatusGet().Find(f => f.TemplateId == args.Issue.Project.TemplateId && f.Label.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));

            if (status == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find status: {0} for action!", parameters[1]));
                return false;
            }

            var statusId = status.Id;

            if (statusId == args.Issue.Entity.StatusId)
                return false;

            args.Issue.Entity.StatusId = statusId;
            return true;
        }
        /// <summary>
        /// Same lookup-and-assign pattern as Status, applied to resolutions of the project
        /// template.
        /// </summary>
        public static bool Resolution(IssueDtoEventArgs args, List<string> parameters)
        {
            var resolution = GeminiApp.Cache().Meta.ResolutionGet().Find(f => f.TemplateId == args.Issue.Project.TemplateId && f.Label.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (resolution == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find resolution: {0} for action!", parameters[1]));
                return false;
            }

            var resolutionId = resolution.Id;

            if (resolutionId == args.Issue.Entity.ResolutionId)
                return false;

            args.Issue.Entity.ResolutionId = resolutionId;
            return true;
        }
        /// <summary>
        /// Same lookup-and-assign pattern as Status, applied to issue types of the project
        /// template.
        /// </summary>
        public static bool Type(IssueDtoEventArgs args, List<string> parameters)
        {
            var type = GeminiApp.Cache().Meta.TypeGet().Find(f => f.TemplateId == args.Issue.Project.TemplateId && f.Label.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (type == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find type: {0} for action!", parameters[1]));
                return false;
            }
            var typeId = type.Id;

            if (typeId == args.Issue.Entity.TypeId)
                return false;

            args.Issue.Entity.TypeId = typeId;
            return true;
        }
        /// <summary>
        /// Same lookup-and-assign pattern as Status, applied to priorities of the project template.
        /// </summary>
        public static bool Priority(IssueDtoEventArgs args, List<string> parameters)
        {
            var priority = GeminiApp.Cache().Meta.PriorityGet().Find(f => f.TemplateId == args.Issue.Project.TemplateId && f.Label.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (priority == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find priority: {0} for action!", parameters[1]));
                return false;
            }
            var priorityId = priority.Id;

            if (priorityId == args.Issue.Entity.PriorityId)
                return false;

            args.Issue.Entity.PriorityId = priorityId;
            return true;
        }
        /// <summary>
        /// Same lookup-and-assign pattern as Status, applied to severities of the project template.
        /// </summary>
        public static bool Severity(IssueDtoEventArgs args, List<string> parameters)
        {
            var severity = GeminiApp.Cache().Meta.SeverityGet().Find(f => f.TemplateId == args.Issue.Project.TemplateId && f.Label.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (severity == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find severity: {0} for action!", parameters[1]));
                return false;
            }
            var severityId = severity.Id;

            if (severityId == args.Issue.Entity.SeverityId)
                return false;

            args.Issue.Entity.SeverityId = severityId;
            return true;
        }
        /// <summary>
        /// Parses parameters[1] with ParseDateString and stores it as the start date, returning
        /// false when it equals the current value.
        /// </summary>
        public static bool StartDate(IssueDtoEventArgs args, List<string> parameters)
        {
            var startDate = Countersoft.Foundation.Commons.Core.ParseDateString.GetDateForString(parameters[1]);
            if (startDate == args.Issue.Entity.StartDate)
                return false;

            args.Issue.Entity.StartDate = startDate;
            return true;
        }
        /// <summary>
        /// Parses parameters[1] like StartDate and stores the result as the due date, returning
        /// false when nothing would change.
        /// </summary>
        public static bool DueDate(IssueDtoEventArgs args, List<string> parameters)
        {
            var dueDate = Countersoft.Foundation.Commons.Core.ParseDateString.GetDateForString(parameters[1]);
            if (dueDate == args.Issue.Entity.DueDate)
                return false;

            args.Issue.Entity.DueDate = dueDate;
            return true;
        }
        /// <summary>
        /// Accepts either a literal number or "auto", which derives the percentage from logged
        /// versus estimated time.
        /// </summary>
        public static bool PercentComplete(IssueDtoEventArgs args, List<string> parameters)
        {
            // -1 doubles as the "not a number" marker, so a literal "-1" parameter is treated the
            // same as unparseable text.
            int percentageComplete = parameters[1].ToInt(-1);
            if (percentageComplete == -1)
            {
                // "auto" is only evaluated when some estimate exists, which keeps estMinutes
                // non-zero for the division below; without an estimate the value stays -1 and the
                // method returns false.
                if (args.Issue.Entity.EstimatedMinutes != 0 || args.Issue.Entity.EstimatedHours != 0) //deal with auto
                {
                    if ("auto".Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase))
                    {
                        var loggedMinutes = args.Issue.Entity.LoggedHours * 60 + args.Issue.Entity.LoggedMinutes;
                        var estMinutes = args.Issue.Entity.EstimatedHours * 60 + args.Issue.Entity.EstimatedMinutes;

                        // Integer arithmetic with a cap, e.g. 1h30 logged (90) over 2h estimated
                        // (120) gives 9000/120 = 75, and 3h logged over 2h gives 150, capped to
                        // 100.
                        percentageComplete = Math.Min(100, loggedMinutes * 100 / estMinutes);
                    }
                }
            }

            if (percentageComplete == -1 || percentageComplete == args.Issue.Entity.PercentComplete)
                return false;

            args.Issue.Entity.PercentComplete = percentageComplete;

            return true;
        }
        /// <summary>
        /// Assigns an initial SLA from parameters[1], but only to an issue that has no positive
        /// SLAId yet, so it never replaces an existing SLA.
        /// </summary>
        public static bool SLAId(IssueDtoEventArgs args, List<string> parameters)
        {
            var slaId = parameters[1].ToInt();

            if (slaId == args.Issue.Entity.SLAId || args.Issue.Entity.SLAId > 0)
            {
                return false;
            }

            args.Issue.Entity.SLAId = slaId;

            // An existing SLAStatus, such as a paused or stopped state, is kept; only an unset
            // status becomes 3.
            if (!args.Issue.Entity.SLAStatus.HasValue)
                args.Issue.Entity.SLAStatus = 3;

            // Elapsed time restarts from zero and SLAStatusDate marks the start time.
            args.Issue.Entity.SLAStatusTimePassed = 0;
            args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;

            return true;
        }
        /// <summary>
        /// Moves the issue to the SLA id given in parameters[0]; 0 or the current id is a no-op.
        /// parameters[1] == "1" also restarts the clock.
        /// </summary>
        public static bool SwitchSLA(IssueDtoEventArgs args, List<string> parameters)
        {
            var slaId = parameters[0].ToInt();

            if (slaId == args.Issue.Entity.SLAId || slaId == 0)
            {
                return false;
            }

            args.Issue.Entity.SLAId = slaId;

            if (!args.Issue.Entity.SLAStatus.HasValue)
                args.Issue.Entity.SLAStatus = 3;

            // Loads the SLA definition from the cache so SLATimeLeftMinutes can be recomputed; a
            // null result skips those updates but the switch still counts as a change.
            args.Issue.SLA = GeminiApp.Cache().SLA.Get(slaId);

            // Restart branch: elapsed time becomes zero, status becomes 3 and the full SLA time is
            // available again.
            if (parameters.Count > 1 && parameters[1] == "1")
            {
                args.Issue.Entity.SLAStatusTimePassed = 0;
                args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;
                args.Issue.Entity.SLAStatus = 3;

                if (args.Issue.SLA != null)
                    args.Issue.SLATimeLeftMinutes = args.Issue.SLA.Time;
            }
            else
            {
                // Without a restart, the time already spent carries over to the new SLA, e.g. Time
                // 480 with 120 passed leaves 360 minutes.
                if (args.Issue.SLA != null)
                    args.Issue.SLATimeLeftMinutes = args.Issue.SLA.Time - (args.Issue.Entity.SLAStatusTimePassed ?? 0);
            }

            return true;
        }
        /// <summary>
        /// Adds the component named in parameters[1] (case-insensitive, same project as the issue)
        /// to the issue's components. Existing components are kept, and an already present
        /// component yields false.
        /// </summary>
        public static bool Component(IssueDtoEventArgs args, List<string> parameters)
        {
            var currentComponents = args.Issue.Entity.GetComponents();

            var component = GeminiApp.Cache().Components.Find(e => e.ProjectId == args.Issue.Entity.ProjectId && e.Name.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (component == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find component: {0} for action!", parameters[1]));
                return false;
            }
            var componentId = component.Id;
            if (currentComponents.Contains(componentId))
                return false;

            args.Issue.Entity.AddComponent(componentId);
            return true;
        }
        /// <summary>
        /// Sets the fixed-in version by name within the issue's project; the reserved value "None"
        /// clears it instead and returns false if it is already empty.
        /// </summary>
        public static bool Version(IssueDtoEventArgs args, List<string> parameters)
        {
            if (parameters[1].Equals("None", StringComparison.InvariantCultureIgnoreCase))
            {
                if (args.Issue.Entity.FixedInVersionId == null)
                    return false;

                args.Issue.Entity.FixedInVersionId = null;
                return true;
            }

            var version = GeminiApp.Cache().Versions.Find(e => e.ProjectId == args.Issue.Entity.ProjectId && e.Name.Equals(parameters[1], StringComparison.InvariantCultureIgnoreCase));
            if (version == null)
            {
                GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find version: {0} for action!", parameters[1]));
                return false;
            }
            var versionId = version.Id;
            // The null test is redundant with versionId coming from a found version; effectively
            // this returns false when the version is already set.
            if (args.Issue.Entity.FixedInVersionId == versionId && args.Issue.Entity.FixedInVersionId != null)
                return false;

            args.Issue.Entity.FixedInVersionId = versionId;
            return true;
        }
        /// <summary>
        /// Processes every entry from parameters[1] on, resolving each to a user: "-3" is the
        /// acting user when args.User.Id is positive, "0" means unassign, and any other entry is a
        /// username.
        /// </summary>
        public static bool Resource(IssueDtoEventArgs args, List<string> parameters)
        {
            var currentResources = args.Issue.Entity.GetResources();
            // Becomes true once any entry changes the resources; it is returned even on an early
            // exit, so earlier changes are still reported.
            bool add = false;

            for (int i = 1; i < parameters.Count; i++)
            {
                Countersoft.Gemini.Commons.Entity.User user = null;

                // When args.User.Id is not positive, "-3" falls through to the username lookup
                // instead.
                if (parameters[i] == "-3" && args.User.Id > 0)
                {
                    user = args.User;
                }
                else if (parameters[i] == "0")//unassign
                {
                    // A placeholder user with Id 0 lets the unassign case share the containment
                    // check below.
                    user = new Countersoft.Gemini.Commons.Entity.User();
                    user.Id = 0;
                }
                else
                {
                    user = GeminiApp.Cache().Users.Find(u => u.Username.Equals(parameters[i], StringComparison.InvariantCultureIgnoreCase));
                }

                // An unknown username stops processing of the remaining entries.
                if (user == null)
                {
                    GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find resource: {0} for action!", parameters[i]));
                    return add;
                }
                var resource = user.Id;

                // currentResources is read once before the loop, so it does not reflect resources
                // added or cleared by earlier entries.
                if (!currentResources.Contains(resource))
                {
                    // Id 0 removes every resource instead of adding one.
                    if (resource == 0)
                    {
                        //clearing due to unassigned
                        args.Issue.Entity.ClearResources();
                    }
                    else
                    {
                        args.Issue.Entity.AddResource(resource);
                    }
                        

                    add = true;
                }
            }

            return add;
        }
        /// <summary>
        /// Adds followers (watchers) for each entry from parameters[1] on: "-3" acting user, "-4"
        /// all current resources, "-5" the reporter, anything else a username.
        /// </summary>
        public static bool Followers(IssueDtoEventArgs args, List<string> parameters)
        {
            var currentFollowers = args.Issue.Entity.GetWatchers();
            bool add = false;

            for (int i = 1; i < parameters.Count; i++)
            {
                Countersoft.Gemini.Commons.Entity.User user = null;
                if (parameters[i] == "-3")
                {
                    // A non-positive acting user is skipped rather than treated as a failure.
                    if (args.User.Id > 0) //if user is null then the last change was done by an action
                        user = args.User;
                    else
                        continue;
                }
                else if (parameters[i] == "-4")
                {
                    //all resources
                    var resources = args.Issue.Entity.GetResources();
                    // Watchers are re-read here because earlier entries in this loop may already
                    // have added some.
                    var currentFollowersnew = args.Issue.Entity.GetWatchers();

                    //only if all resources not equeal to followers or at least one new follower from resources
                    if (resources.FindAll(r => currentFollowersnew.Any(c => c == r)).Count == resources.Count)
                        continue;

                    // All resources are passed to AddWatchers even when only some are new.
                    args.Issue.Entity.AddWatchers(resources);
                    add = true;
                    continue;
                }
                else if (parameters[i] == "-5")//reporter
                    user = GeminiApp.Cache().Users.Find(u => u.Id == args.Issue.Entity.ReportedBy);
                else
                    user = GeminiApp.Cache().Users.Find(u => u.Username.Equals(parameters[i], StringComparison.InvariantCultureIgnoreCase));

                // A missing reporter or username stops the loop, returning whatever changes were
                // already made.
                if (user == null)
                {
                    GeminiApp.LogException("Rules and Actions", string.Format("Couldn't find follower: {0} for action!", parameters[i]));
                    return add;
                }

                var follower = user.Id;

                // Checked against the snapshot taken before the loop, not against watchers added
                // by "-4".
                if (!currentFollowers.Contains(follower))
                {
                    add = true;
                    args.Issue.Entity.AddWatcher(follower);
                }
            }

            return add;
        }
        /// <summary>
        /// Writes parameters[1] into the issue's custom field keyed by parameters[0]; only fields
        /// already present in args.Issue.CustomFields can be updated, otherwise false is returned.
        /// </summary>
        public static bool CustomField(IssueDtoEventArgs args, List<string> parameters)
        {
            var customField = args.Issue.CustomFields[parameters[0]];
            if (customField != null)//dto only has the ones with data, maybe we are intending to add a new value
            {
                var customFieldDefinition = GeminiApp.Cache().CustomFields.Find(c => c.Id == customField.Entity.CustomFieldId);

                if (customFieldDefinition != null)
                {
                    // The type is refreshed from the cached definition so the switch below picks
                    // the right storage column.
                    customField.Type = customFieldDefinition.Type;
                }

                // Text-like types store the raw string in Data, "N" stores NumericData and "D"
                // stores DateData; any other type falls through unchanged yet still reaches the
                // tag and returns true.
                switch (customField.Type)
                {
                    case "T":
                    case "U":
                    case "V":
                    case "R":
                    case "Y":
                    case "C":
                    case "M":
                    case "L":
                        // The comparison uses the raw parameter, before the "L" suffix is added.
                        if (customField.Entity.Data != parameters[1])
                        {
                            customField.Entity.Data = parameters[1];

                            //post process
                            if (customField.Type == "L")
                                customField.Entity.Data = customField.Entity.Data + '|';
                        }
                        else
                            return false;

                        break;
                    case "N":
                        // Parsed with ToInt and compared against the current numeric value.
                        var intValue = parameters[1].ToInt();
                        if (customField.Entity.NumericData != intValue)
                        {
                            customField.Entity.NumericData = intValue;
                        }
                        else
                            return false;
                        break;
                    case "D":
                        // Uses the same date parser as StartDate and DueDate.
                        var dateValue = Countersoft.Foundation.Commons.Core.ParseDateString.GetDateForString(parameters[1]);
                        if (dateValue != customField.Entity.DateData)
                        {
                            customField.Entity.DateData = dateValue;
                        }
                        else
                            return false;
                        break;
                }

                // Tag "u" is set on every path that reaches here, i.e. whenever a value was
                // written or the type was not one of those handled above.
                customField.Entity.Tag = "u";
                return true;
            }
            return false;
        }
        /// <summary>
        /// Pauses only issues currently in an SLA and not already paused, saving the elapsed
        /// minutes and the pause time on the entity.
        /// </summary>
        public static bool PauseClock(IssueDtoEventArgs args, List<string> parameters)
        {
            if (!args.Issue.IsInSLA)
                return false;

            if (args.Issue.Entity.SLAStatus == 998) //if its already paused, then do nothing
                return false;

            args.Issue.Entity.SLAStatus = 998; // pause clock
            args.Issue.Entity.SLAStatusTimePassed = args.Issue.SLATimePassedMinutes;
            args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;

            return true;
        }
        /// <summary>
        /// Stops the clock without checking IsInSLA, recording elapsed minutes plus the remaining
        /// minutes as SLAResolution with its date.
        /// </summary>
        public static bool StopClock(IssueDtoEventArgs args, List<string> parameters)
        {
            if (args.Issue.Entity.SLAStatus == 999) //already stopped, then do nothing
                return false;

            args.Issue.Entity.SLAStatus = 999; //stop clock
            args.Issue.Entity.SLAStatusTimePassed = args.Issue.SLATimePassedMinutes;
            args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;
            args.Issue.Entity.SLAResolution = args.Issue.SLATimeLeftMinutes;
            args.Issue.Entity.SLAResolutionDate = DateTime.UtcNow;

            return true;
        }
        /// <summary>
        /// Resumes a paused or stopped clock by clearing the status and any recorded resolution;
        /// SLAStatusTimePassed is left as it was saved by the pause or stop.
        /// </summary>
        public static bool ResumeClock(IssueDtoEventArgs args, List<string> parameters)
        {
            if (args.Issue.Entity.SLAStatus != 999 && args.Issue.Entity.SLAStatus != 998) //not stopped then do nothing
                return false;

            args.Issue.Entity.SLAStatus = null; // resume clock
            args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;
            args.Issue.Entity.SLAResolution = null;
            args.Issue.Entity.SLAResolutionDate = null;

            return true;
        }
        /// <summary>
        /// Restarts the clock at zero elapsed minutes with status 3 and the SLA's full time; it
        /// reports true whenever an SLA is loaded, even if the values were already reset.
        /// </summary>
        public static bool ResetClock(IssueDtoEventArgs args, List<string> parameters)
        {
            if (args.Issue.SLA != null)
            {
                args.Issue.Entity.SLAStatusTimePassed = 0;
                args.Issue.Entity.SLAStatusDate = DateTime.UtcNow;
                args.Issue.Entity.SLAStatus = 3;

                args.Issue.SLATimeLeftMinutes = args.Issue.SLA.Time;
            }

            return args.Issue.SLA != null;
        }

    }
}
