/*
 * Identifiers under which the app and its per-issue data are stored.
 */
namespace SLA
{
    public class AppConstants
    {
        public const string AppId = "8D21A3D3-A1CB-429C-84A8-1A238EE967E3";
        public const string ControlId = "B14CF458-673A-41B4-BD80-A9E71DFA9270";
    }
}
