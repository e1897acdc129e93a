// Stand-in for Gemini's own code (the host's Countersoft.Gemini.GeminiApp): written from its callers in src/.
using System;
using Countersoft.Gemini.Contracts;
using Countersoft.Gemini.Contracts.Caching;
using Unity;

namespace Countersoft.Gemini
{
    public class GeminiConfiguration
    {
        public string Url { get; set; }

        public bool SchedulerDebugMode { get; set; }
    }

    public static class GeminiApp
    {
        static readonly GeminiCache _cache = new GeminiCache();
        static readonly GeminiContext _context = new GeminiContext();

        public static GeminiConfiguration Config { get; set; } = new GeminiConfiguration();

        public static IUnityContainer Container { get; } = new UnityContainer();

        public static GeminiCache Cache() => _cache;

        public static GeminiContext GeminiContext() => _context;

        public static T GetManager<T>(string userKey) where T : new() => new T();

        public static void LogException(Exception exception, bool notify, string message)
        {
            Console.Error.WriteLine($"{message}: {exception}");
        }

        public static void LogException(string category, string message)
        {
            Console.Error.WriteLine($"{category}: {message}");
        }
    }
}
