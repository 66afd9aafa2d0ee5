using appupdatercommon.utilities;
using pcd.models.properties;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace imstrayicon
{
    /// <summary>
    /// The -quit flag is handled before any form or tray icon exists.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            HandleClose(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The form is never shown. Application.Run without a form keeps the message loop alive
            // until MainForm.Exit ends the process.
            new MainForm();

            Application.Run();
        }

        /// <summary>
        /// Client does not appear to like closing tray icons
        /// Instead we just kill the process and start a new one when they pop up
        /// </summary>
        /// <param name="args"></param>
        private static void HandleClose(string[] args)
        {
            var containsQuitFlag = Array.Exists(args, (s) => s == "-quit");
            if (!containsQuitFlag)
            {
                return;
            }

            var processes = Process.GetProcessesByName("imstrayicon").ToList();
            // More than one process means another instance besides this one. Raising close makes
            // it exit itself. Only if the registry update fails is every imstrayicon process
            // killed.
            if (processes.Count > 1)
            {
                var incrementSucceded = IncrementCloseCount();
                if (!incrementSucceded)
                {
                    processes.ForEach((x) => x.Kill());
                }
            }

            // The quitting process never shows an icon.
            Environment.Exit(0);
        }

        /// <summary>
        /// Adds to close so that the new process can detect the close increment and close itself
        /// </summary>
        /// <returns>Returns false if unable to update the registry</returns>
        private static bool IncrementCloseCount()
        {
            var rawBaseDirectory = AppSetting.REGISTRY_BASEDIRECTORY.StringValue;
            // Collapses doubled backslashes before the path is built.
            rawBaseDirectory = rawBaseDirectory.Replace("\\\\", "\\");
            var HKLMToolTipKeyName = rawBaseDirectory + "\\IMS\\Tooltip";

            try
            {
                var reader = RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
                var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
                if (reader == null || writer == null)
                {
                    // A key that cannot be opened is a failed update, so every process is killed.
                    return false;
                }

                var closeCount = reader.Read("close", 0);
                writer.Write("close", closeCount + 1);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
