/*
 * Implements a veto action that cancels the issue event and shows a message to the user,
 * optionally translated. It returns false in every case.
 */
using Countersoft.Gemini;
using Countersoft.Gemini.Extensibility.Events;
using Countersoft.Gemini.Infrastructure.Managers;
using System.Collections.Generic;

namespace SLA.Helpers
{
    public static class ActionHelper
    {
        public static bool Veto(IssueDtoEventArgs args, List<string> parameters)
        {
            string message = parameters[0];

            // With exactly two parameters, the message is looked up through TranslationManager in
            // the user's language; otherwise the first parameter is used unchanged.
            if (parameters.Count == 2)
            {
                // need translation?
                message = TranslationManager.Instance.GetContent(parameters[1],parameters[0],args.User.Language);
            }
            args.Cancel = true;
            args.CancelMessage = message;

            return false;
        }
    }
}
