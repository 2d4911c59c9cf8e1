/*
 * Locates a running CorelDRAW Application COM object in three stages: versioned ProgIDs from the
 * Versions list, then the version-independent ProgID, then a scan of the COM Running Object Table.
 * TryConnect returns at the first stage that yields an object castable to the interop Application
 * type. It records a short reason for each failed attempt, so a caller can show why nothing was
 * found. Connect wraps TryConnect and drops the diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CorelApplication = Corel.Interop.VGCore.Application;

namespace SheetMetal.Addon
{
    /// <summary>
    /// Shared connection helper — finds the active CorelDRAW instance.
    /// </summary>
    public static class AddonGlobals
    {
        // P/Invoke for ROT enumeration
        [DllImport("ole32.dll", EntryPoint = "GetRunningObjectTable")]
        private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable runningObjectTable);

        /// <summary>
        /// Supplies the bind context that IMoniker.GetDisplayName needs during the ROT scan.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
        private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        /// <summary>
        /// Suffixes for the versioned ProgID, tried in this order, so with 28 and 26 both active,
        /// Application.28 is returned.
        /// </summary>
        private static readonly int[] Versions = new[] { 29, 28, 27, 26, 25, 24, 23, 22, 21, 20 };

        // Returns the first live CorelDRAW instance, or null if no instance is running.
        public static CorelApplication Connect()
        {
            return TryConnect(out var application, out _) ? application : null;
        }

        /// <summary>
        /// Each stage catches its own exceptions. On failure application stays null and diagnostic
        /// joins the recorded reasons with "; ", for example "Application.29: &lt;exception type
        /// name&gt;".
        /// </summary>
        public static bool TryConnect(out CorelApplication application, out string diagnostic)
        {
            application = null;
            var errors = new List<string>();

            foreach (var version in Versions)
            {
                try
                {
                    if (Marshal.GetActiveObject($"CorelDRAW.Application.{version}") is CorelApplication app)
                    {
                        application = app;
                        diagnostic = $"Connected to CorelDRAW.Application.{version}";
                        return true;
                    }
                    // Reached when an object is active under this ProgID but is not the interop
                    // Application type.
                    errors.Add($"Not available: Application.{version}");
                }
                catch (Exception ex)
                {
                    errors.Add($"Application.{version}: {ex.GetType().Name}");
                }
            }

            try
            {
                if (Marshal.GetActiveObject("CorelDRAW.Application") is CorelApplication current)
                {
                    application = current;
                    diagnostic = "Connected to CorelDRAW.Application";
                    return true;
                }
                errors.Add("Not available: Application");
            }
            catch (Exception ex)
            {
                errors.Add("Application: " + ex.GetType().Name);
            }

            try
            {
                // A false result without an exception adds nothing to errors.
                if (TryConnectViaRot(out application, out var displayName))
                {
                    diagnostic = $"Connected via ROT: {displayName}";
                    return true;
                }
            }
            catch (Exception ex)
            {
                errors.Add("ROT enumeration: " + ex.GetType().Name);
            }

            diagnostic = "CorelDRAW connection failed. " + string.Join("; ", errors);
            return false;
        }

        /// <summary>
        /// Returns the first ROT entry whose display name contains CorelDRAW.Application, ignoring
        /// case, and whose object casts to Application. A nonzero HRESULT from either ole32 call
        /// returns false before enumeration.
        /// </summary>
        private static bool TryConnectViaRot(out CorelApplication application, out string displayName)
        {
            application = null;
            displayName = string.Empty;

            if (GetRunningObjectTable(0, out var table) != 0 || table == null)
                return false;

            if (CreateBindCtx(0, out var context) != 0 || context == null)
                return false;

            table.EnumRunning(out var enumerator);
            var monikers = new IMoniker[1];

            // Next returns 0 only while it fetched the one requested moniker, so the loop stops
            // when the table is exhausted.
            while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
            {
                var moniker = monikers[0];
                var name = string.Empty;
                try
                {
                    moniker.GetDisplayName(context, null, out name);
                }
                catch
                {
                    // Entries with inaccessible names are skipped.
                }

                if (name.IndexOf("CorelDRAW.Application", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                try
                {
                    table.GetObject(moniker, out var objectInstance);
                    if (objectInstance is CorelApplication app)
                    {
                        application = app;
                        displayName = name;
                        return true;
                    }
                }
                catch
                {
                    // Skipping entries that cannot be projected to CorelDRAW.Application.
                }
            }

            return false;
        }
    }
}
