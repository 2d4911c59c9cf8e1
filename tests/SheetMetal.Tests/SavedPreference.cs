using System;
using Microsoft.Win32;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Removes one preference for the test's duration and puts the earlier value back after it.
    /// </summary>
    internal sealed class SavedPreference : IDisposable
    {
        private const string RegistryPath = @"Software\PrisaVel\SheetMetalAddon\Preferences";
        private readonly string _name;
        private readonly object _saved;

        public SavedPreference(string name)
        {
            _name = name;
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                _saved = key.GetValue(name);
                key.DeleteValue(name, false);
            }
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (_saved == null) key.DeleteValue(_name, false);
                else key.SetValue(_name, _saved);
            }
        }
    }
}
