namespace Support
{
    /// <summary>
    /// The offline activation state: the key stored in the preferences, verified against this
    /// machine's id on every call.
    /// </summary>
    internal static class Activation
    {
        private const string LicenseKeyName = "OfflineLicenseKey";

        public static bool IsActivated() =>
            LicenseVerifier.TryVerifyLicense(PreferenceStore.ReadString(LicenseKeyName, string.Empty), MachineFingerprint.ComputeMachineId(), out _);

        /// <summary>
        /// Stores the key only when it verifies, so a refused key never replaces a working one.
        /// </summary>
        public static bool Activate(string offlineKey)
        {
            string key = (offlineKey ?? string.Empty).Trim();
            if (!LicenseVerifier.TryVerifyLicense(key, MachineFingerprint.ComputeMachineId(), out _))
                return false;
            PreferenceStore.WriteValue(LicenseKeyName, key);
            return true;
        }
    }
}
