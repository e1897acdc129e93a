/*
 * Sends a chosen alert template to a list of recipients for an issue event. The first parameter
 * holds semicolon-separated entries, and the second holds the template id. Each entry is either a
 * literal address or a brace token. A token can name the issue's resources, its reporter, the
 * current user, its followers, a custom field or a project group. The loop collects addresses into
 * one list, which is then de-duplicated. Each address is resolved to a cached user or a temporary
 * one, the template is rendered per recipient and the mail is sent. Email returns false on every
 * path.
 */
using Countersoft.Foundation.Commons.Extensions;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Dto.System;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Commons.Entity.Security;
using Countersoft.Gemini.Contracts.Business;
using Countersoft.Gemini.Contracts.Caching;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Mailer;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;

namespace SLA.Helpers
{
    public static class EmailHelper
    {
        public static bool Email(IssueDtoEventArgs args, List<string> parameters)
        {
            // parameters[0] and parameters[1] are indexed directly, so both must be present.
            var emails = parameters[0].Split(';');

            var templateId = parameters[1].ToInt();

            var alertTemplatesManager = GeminiApp.Container.Resolve<IAlertTemplates>();

            var templates = alertTemplatesManager.GetAll();

            var template = templates.Find((t) => t.Id == templateId);

            // An unknown template id ends the action before any recipient is resolved or mailed.
            if (template == null)
            {
                return false;
            }
            // The template helper is built once and reused for every recipient; its base URL falls
            // back to the configured app URL when the user has none.
            var helper = new AlertsTemplateHelper(templates, args.User.Url ?? GeminiApp.Config.Url, null);

            var cache = GeminiApp.Cache();
            var users = new List<string>(emails.Length);

           // Project groups are read once up front because the group-token branch may run for
           // several entries.
           var groups = cache.ProjectGroups.GetAll();

            foreach (string em in emails)
            {
                // Each branch below ends with continue, so an entry is matched by the first test
                // it passes; only unmatched entries reach the literal-address add at the end.
                if (em.Equals("{resource}", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var r in args.Issue.Resources)
                    {
                        users.Add(r.Entity.Email);
                    }
                    continue;
                }

                if (em.Equals("{reporter}", StringComparison.InvariantCultureIgnoreCase))
                {
                    var sendToOriginator = true;

                    if (args.Issue.Entity.OriginatorData.HasValue() && args.Issue.Entity.OriginatorData.Contains('@'))
                    {
                        sendToOriginator = false;
                        if (args.Issue.Entity.OriginatorData.Contains("|"))
                        {
                            var parts = args.Issue.Entity.OriginatorData.Split('|');
                            users.Add(parts.Last());
                        }
                        else
                        {
                            users.Add(args.Issue.Entity.OriginatorData);
                        }
                    }

                    if (sendToOriginator)
                    {
                        var user = cache.Users.Get(args.Issue.Entity.ReportedBy);
                        // Users with ids -1 and -2 are skipped and never added as recipients.
                        if (user != null && user.Id != -1 && user.Id != -2)
                        {
                            users.Add(user.Email);
                        }
                    }
                    continue;
                }

                if (em.Equals("{currentuser}", StringComparison.InvariantCultureIgnoreCase) || em.Equals("{current user}", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Adds the current user only when present with a positive id.
                    if (args.User != null && args.User.Id > 0)
                    {
                        users.Add(args.User.Email);
                    }
                    continue;
                }

                if (em.Equals("{follower}", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var r in args.Issue.Watchers)
                    {
                        users.Add(r.Email);
                    }
                    continue;
                }
                if (em.StartsWith("{CF_", StringComparison.InvariantCultureIgnoreCase) && em.EndsWith("}", StringComparison.InvariantCultureIgnoreCase) && em.Length > 2)
                {
                    // Strips "{CF_" and "}". Example: "{CF_Team}" (length 9) gives Substring(4, 4)
                    // = "Team", which is used as the custom field key.
                    var cfName = em.Substring(4, em.Length - 5);
                    var customField = args.Issue.CustomFields[cfName];
                    // Fields of types N, V, D, M, Y and A are ignored entirely; an unknown field
                    // name also yields nothing.
                    if (customField != null && customField.Type != "N"
                        && customField.Type != "V"
                        && customField.Type != "D"
                        && customField.Type != "M"
                        && customField.Type != "Y"
                        && customField.Type != "A")
                    {
                        string[] cfValues;
                        // For types T and R, the raw data is split on ';'; other remaining types
                        // split the formatted text after turning ", " into ';'.
                        if (customField.Type == "T"
                            || customField.Type == "R")
                        {
                            cfValues = customField.Entity.Data.Split(';');
                        }
                        else if(customField.Type == "U")
                        {
                            // For type U, the data is a '|'-separated list of user ids. Values
                            // that parse to zero or less are skipped, and matched users' emails
                            // are added directly, so the IsEmail filter below is bypassed via
                            // continue.
                            var fieldUsers = customField.Entity.Data.Split('|');

                            foreach (var fieldUser in fieldUsers)
                            {
                                if (fieldUser.ToInt() <= 0)
                                {
                                    continue;
                                }

                                var user = cache.Users.Find(u => u.Id == fieldUser.ToInt());
                                if (user != null)
                                {
                                    users.Add(user.Email);
                                }
                            }
                            continue;
                        }
                        else
                        {
                            cfValues = customField.FormattedData.Replace(", ", ";").Split(';');
                        }

                        
                        // Only pieces that pass IsEmail are kept, so free text in the field is
                        // dropped.
                        foreach (var cfv in cfValues)
                        {
                            if (cfv.IsEmail())
                            {
                                users.Add(cfv);
                            }
                        }
                    }

                    continue;
                }

                if (em.StartsWith("{", StringComparison.InvariantCultureIgnoreCase) && em.EndsWith("}", StringComparison.InvariantCultureIgnoreCase) && em.Length > 2)
                {
                    // Any other braced token is treated as a group name. Example: "{Admins}" gives
                    // "Admins", matched case-insensitively; an unmatched name adds nothing.
                    var group = em.Substring(1, em.Length - 2);
                    var pg = groups.Find(g => g.Name.Equals(group, StringComparison.InvariantCultureIgnoreCase));
                    if (pg != null)
                    {
                        // Groups 1 and 3 expand to every active user except ids -1 and -2. Other
                        // groups expand to their members for the issue's project.
                        if (pg.Id == 1 || pg.Id == 3)
                        {
                            var allUsers = cache.Users.GetAll().FindAll(u => u.Active && u.Id != -2 && u.Id != -1);

                            foreach (User user in allUsers)
                            {
                                if (user.Email.IsEmail())
                                {
                                    users.Add(user.Email);
                                }
                            }
                        }
                        else
                        {
                            var members = pg.MembersForProject(args.Issue.Entity.ProjectId);

                            foreach (var member in members)
                            {
                                var user = cache.Users.Get(member.UserId);
                                if (user != null && user.Email.IsEmail())
                                {
                                    users.Add(user.Email);
                                }
                            }
                        }
                    }
                    continue;
                }

               
                // Entries that match no token are added as given, without an IsEmail check.
                users.Add(em);
                
            }

            // Distinct drops exact duplicates, so an address reached by several tokens is mailed
            // once.
            foreach (var email in users.Distinct())
            {
                var user = cache.Users.Find(u => u.Email.Equals(email, StringComparison.InvariantCultureIgnoreCase));
                // Addresses with no cached user get a temporary User that borrows the sender's
                // timezone and language, so the template renders for them.
                if (user == null)
                {
                    user = new User();
                    user.Email = email;
                    user.Timezone = args.User.Timezone;
                    user.Language = args.User.Language;
                    user.Firstname = email;
                }

                user.Url = args.User.Url;

                var item = new UserDto(user);

                // Rendering per recipient lets the template use that recipient's details. Key is
                // the subject and Value is the body.
                var messageData = helper.Build(template, args.Issue, item);

                // An empty rendered subject falls back to "[issue key] title".
                Countersoft.Gemini.Mailer.EmailHelper.Send(GeminiApp.Config,
                                                        messageData.Key.HasValue() ? messageData.Key : $"[{args.Issue.IssueKey}] {args.Issue.Title}",
                                                        messageData.Value,
                                                        email,
                                                        user.Fullname,
                                                        true,
                                                        out string error,
                                                        null);
            }
            return false;
        }
    }
}
