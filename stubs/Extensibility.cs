// Stand-in for Gemini's own code (Countersoft.Gemini.Extensibility): written from its callers in src/.
using System;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Contracts;

namespace Countersoft.Gemini.Extensibility.Apps
{
    // Gemini reads these to list the app; the app itself reads none of them.
    public enum AppTypeEnum
    {
        Events,
        Other
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AppTypeAttribute : Attribute
    {
        public AppTypeAttribute(AppTypeEnum type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AppGuidAttribute : Attribute
    {
        public AppGuidAttribute(string guid)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AppNameAttribute : Attribute
    {
        public AppNameAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AppDescriptionAttribute : Attribute
    {
        public AppDescriptionAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AppKeyAttribute : Attribute
    {
        public AppKeyAttribute(string key)
        {
        }
    }
}

namespace Countersoft.Gemini.Extensibility.Events
{
    public class IssueDtoEventArgs
    {
        public IssueDtoEventArgs(GeminiContext context, User user, IssueDto issue)
        {
            Context = context;
            User = user;
            Issue = issue;
        }

        public GeminiContext Context { get; set; }

        public User User { get; set; }

        public IssueDto Issue { get; set; }

        public bool Cancel { get; set; }

        public string CancelMessage { get; set; }
    }

    public class IssueCommentEventArgs
    {
        public GeminiContext Context { get; set; }

        public User User { get; set; }

        public IssueDto Issue { get; set; }

        public IssueComment Entity { get; set; }
    }

    // Gemini calls a listener before and after an issue is created or updated, and before and after a comment is added.
    public abstract class AbstractIssueListener
    {
        public virtual IssueDto BeforeCreateFull(IssueDtoEventArgs args) => args.Issue;

        public virtual IssueDto BeforeUpdateFull(IssueDtoEventArgs args) => args.Issue;

        public virtual void AfterCreateFull(IssueDtoEventArgs args)
        {
        }

        public virtual void AfterUpdateFull(IssueDtoEventArgs args)
        {
        }

        public virtual IssueComment BeforeComment(IssueCommentEventArgs args) => args.Entity;

        public virtual void AfterComment(IssueCommentEventArgs args)
        {
        }
    }
}

namespace Countersoft.Gemini.Extensibility.LogService
{
    public static class Logger
    {
        public static void LogDebug(string category, string text)
        {
            Console.WriteLine($"[{category}] {text}");
        }
    }
}
