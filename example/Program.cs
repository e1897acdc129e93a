/*
 * Loads the host file given as the single argument, then replays its events against one
 * EventListener and one SLATimer, acting as the host that calls them. Create and update run the
 * listener's Before hook, which can veto or replace the issue, then store it in the IssueManager
 * and run the After hook. Comments follow the same before, store, after order. A timer event runs
 * the SLA timer over the manager, and a schedule event changes the timer's interval. After each
 * event the issues it touched are printed as JSON, followed by any mail queued while it ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Infrastructure.Managers;
using Countersoft.Gemini.Infrastructure.TimerJobs;
using Countersoft.Gemini.Mailer;

namespace SLA.Example
{
    // Plays Gemini's part, no more: creates the app's listener and timer as Gemini does and fires the file's events in order.
    public static class Program
    {
        /// <summary>
        /// Properties at their default value (null, 0, false) are left out, so printed issues show
        /// only fields that are set; enums print as names.
        /// </summary>
        static readonly JsonSerializerOptions PrintOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            Converters = { new JsonStringEnumConverter() }
        };

        public static int Main(string[] args)
        {
            // Exits with code 2 unless exactly one path is given.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <host.json>");
                return 2;
            }

            var file = HostFile.Read(args[0]);
            var manager = file.Load();
            // One context serves every event, so an interval written by a schedule event is what
            // later timer events read back from its GlobalConfigurationWidgetStore.
            var context = GeminiApp.GeminiContext();
            var listener = new EventListener();
            var timer = new SLATimer();

            foreach (var hostEvent in file.Events)
            {
                Console.WriteLine($"== {hostEvent.Kind}");

                // Outbox only grows, so remembering its length here lets the mail loop below print
                // just this event's messages.
                var sent = EmailHelper.Outbox.Count;
                var user = GeminiApp.Cache().Users.Get(hostEvent.User);
                // Ids of the issues to print once the event is handled.
                var touched = new List<int>();

                if (hostEvent.Kind == "create" || hostEvent.Kind == "update")
                {
                    var creating = hostEvent.Kind == "create";
                    var issue = hostEvent.Issue;
                    // Resolved the same way Load does it, since the event's issue comes straight
                    // from the file.
                    issue.SLA = GeminiApp.Cache().SLA.Get(issue.Entity.SLAId.GetValueOrDefault());

                    var eventArgs = new IssueDtoEventArgs(context, user, issue);
                    // Whatever the Before hook returns replaces the issue in the args, so it is
                    // the object that gets stored and passed to the After hook.
                    eventArgs.Issue = creating ? listener.BeforeCreateFull(eventArgs) : listener.BeforeUpdateFull(eventArgs);

                    // A vetoed event stores nothing, runs no After hook and touches no issue, so
                    // only its message is printed.
                    if (eventArgs.Cancel)
                    {
                        Console.WriteLine("vetoed: " + eventArgs.CancelMessage);
                    }
                    else
                    {
                        if (creating)
                        {
                            // New id is the highest stored id plus one: with ids 3 and 7 the issue
                            // gets 8, and with no issues DefaultIfEmpty yields 0, so it gets 1.
                            issue.Entity.Id = manager.GetFiltered(new IssuesFilter()).Select(i => i.Id).DefaultIfEmpty().Max() + 1;
                        }

                        manager.Update(eventArgs.Issue);
                        touched.Add(issue.Id);

                        if (creating)
                        {
                            listener.AfterCreateFull(eventArgs);
                        }
                        else
                        {
                            listener.AfterUpdateFull(eventArgs);
                        }
                    }
                }
                else if (hostEvent.Kind == "comment")
                {
                    var issue = manager.GetFiltered(new IssuesFilter()).Find(i => i.Id == hostEvent.Comment.IssueId);
                    var eventArgs = new IssueCommentEventArgs { Context = context, User = user, Issue = issue, Entity = hostEvent.Comment };

                    // The comment returned by the Before hook is the one appended to the issue.
                    eventArgs.Entity = listener.BeforeComment(eventArgs);
                    issue.Comments.Add(new IssueCommentDto { Entity = eventArgs.Entity });
                    manager.Update(issue);
                    touched.Add(issue.Id);
                    listener.AfterComment(eventArgs);
                }
                else if (hostEvent.Kind == "timer")
                {
                    timer.Run(manager);
                    // The timer may change any issue, so every stored issue is printed.
                    touched.AddRange(manager.GetFiltered(new IssuesFilter()).Select(i => i.Id));
                    // Read back from the same store that schedule events write to.
                    Console.WriteLine($"interval: every {timer.GetInterval(context.GlobalConfigurationWidgetStore).Minutes} minute(s)");
                }
                else if (hostEvent.Kind == "schedule")
                {
                    timer.SetInterval(context.GlobalConfigurationWidgetStore, new TimerJobSchedule(hostEvent.Minutes));
                    Console.WriteLine($"interval: every {timer.GetInterval(context.GlobalConfigurationWidgetStore).Minutes} minute(s)");
                }
                else
                {
                    // Unknown kinds change nothing, but the mail check below still runs for them.
                    Console.Error.WriteLine($"unknown event: {hostEvent.Kind}");
                }

                // Issues are read back from the manager after the After hooks run, so the printout
                // shows their saved state.
                foreach (var saved in manager.GetFiltered(new IssuesFilter()).FindAll(i => touched.Contains(i.Id)))
                {
                    // Prints the entity together with the name and data of each custom field.
                    Console.WriteLine($"issue {saved.IssueKey}: " + JsonSerializer.Serialize(new { saved.Entity, CustomFields = saved.CustomFields.Select(c => new { c.Name, c.Entity.Data }) }, PrintOptions));
                }

                foreach (var mail in EmailHelper.Outbox.Skip(sent))
                {
                    Console.WriteLine($"mail to {mail.To}: {mail.Subject}");
                }
            }

            // Returns 0 even when events were vetoed or unknown.
            return 0;
        }
    }
}
