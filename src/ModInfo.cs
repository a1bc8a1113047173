/*
 * Holds the plugin's identifier, display name and version string as compile-time constants.
 */
using System;

namespace PeakCoinMod
{
    public static class ModInfo
    {
        public const string Guid = "com.github.jallaria.modname";
        public const string Name = "PEAK 积分挑战";
    }

    public static class ModVersion
    {
        public const string Value = "3.5.0";
    }
}
