/*
 * Keeps add-on preferences as string values under one current-user registry key.
 */
using System;
using Microsoft.Win32;

namespace Support
{
    internal static class PreferenceStore
    {
        private const string RegistryPath = @"Software\PrisaVel\SheetMetalAddon\Preferences";
        public static string ReadString(string name, string fallback)
        {
            // Returns fallback when the key or value is missing, the value is not a string, or the
            // registry call throws.
            try { using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return key?.GetValue(name) as string ?? fallback; }
            catch { return fallback; }
        }
        /// <summary>
        /// bool.ToString gives "True" or "False", which TryParse reads back; other stored text
        /// yields fallback.
        /// </summary>
        public static bool ReadBool(string name, bool fallback) => bool.TryParse(ReadString(name, fallback.ToString()), out var value) ? value : fallback;
        public static void WriteValue(string name, object value)
        {
            // Stores the ToString text, or empty for null, and ignores failures.
            try { using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue(name, value?.ToString() ?? string.Empty, RegistryValueKind.String); }
            catch { }
        }
    }
}
