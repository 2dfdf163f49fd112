/*
 * Reads the Enabled switch from the config's Extras section, using a new MimicSettings' own value
 * as the default, and publishes those settings as MimicSettings.Current.
 */
using BepInEx.Configuration;
using evderix.Mimic.Logic;

namespace evderix.Mimic
{
    // the extras settings and their config section.
    internal static class MimicConfig
    {
        private const string Section = "Extras";

        public static void Bind(ConfigFile config)
        {
            var s = new MimicSettings();
            s.Enabled = config.Bind(Section, "Enabled", s.Enabled,
                "Turns the extras on or off.").Value;
            // This must run before MimicDirector.Create and Awake, because both read Current.
            MimicSettings.Current = s;
        }
    }
}
