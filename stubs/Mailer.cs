// Stand-in for Gemini's own code (Countersoft.Gemini.Mailer): written from its callers in src/.
// No mail leaves the machine: each message is kept in an outbox that the host part reads.
using System.Collections.Generic;
using Countersoft.Foundation.Commons.Entity;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Dto.System;

namespace Countersoft.Gemini.Mailer
{
    public class EmailMessage
    {
        public string To { get; set; }

        public string Name { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
    }

    public static class EmailHelper
    {
        public static List<EmailMessage> Outbox { get; } = new List<EmailMessage>();

        public static bool Send(GeminiConfiguration config, string subject, string body, string email, string name, bool isHtml, out string error, List<string> attachments)
        {
            error = string.Empty;
            Outbox.Add(new EmailMessage { To = email, Name = name, Subject = subject, Body = body });

            return true;
        }
    }

    // Fills a template's subject and body for one issue and recipient: {IssueKey}, {Title}, {Name} and {Url}.
    public class AlertsTemplateHelper
    {
        readonly string _url;

        public AlertsTemplateHelper(List<AlertTemplate> templates, string url, object options)
        {
            _url = url;
        }

        public Pair<string, string> Build(AlertTemplate template, IssueDto issue, UserDto user)
        {
            return new Pair<string, string>(Fill(template.Subject, issue, user), Fill(template.Content, issue, user));
        }

        string Fill(string text, IssueDto issue, UserDto user)
        {
            return (text ?? string.Empty).Replace("{IssueKey}", issue.IssueKey).Replace("{Title}", issue.Title).Replace("{Name}", user.Entity.Fullname).Replace("{Url}", _url);
        }
    }
}
