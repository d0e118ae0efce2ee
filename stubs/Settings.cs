// Stand-in for the outside Netis.Core library (namespace Netis.Core.Settings): the settings section
// names.
using Netis.Core.Helpers;

namespace Netis.Core.Settings
{
    public enum AppSettings
    {
        [StrEnum("Default")]
        Default,
        [StrEnum("Main")]
        Main,
        [StrEnum("ApplicationSettings")]
        ApplicationSettings
    }
}
