/*
 * Shows a tray notification icon whose hover text and balloon tips come from values under a
 * Tooltip key in the local-machine registry. The constructor resets the balloon and close values,
 * builds the hover text from title and action, creates the NotifyIcon and subscribes a watcher to
 * seven values. On each watched change the key is reread and checked in order: a nonzero close
 * exits the process, a nonzero close_balloon hides the icon, otherwise balloon text, title and
 * icon type are compared with cached fields and a balloon is shown for each change. The first
 * click is counted back into the registry, and a left click also starts the launcher unless its UI
 * process is already running.
 */
using appupdatercommon.utilities;
using pcd.interfaces;
using pcd.models.properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Media;
using System.Windows.Forms;

namespace imstrayicon
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Full subkey path, base directory plus "\IMS\Tooltip"; every reader and writer below
        /// reopens it by this path instead of keeping a handle.
        /// </summary>
        private readonly string HKLMToolTipKeyName;
        private readonly NotifyIcon icon;

        /// <summary>
        /// The text and icon fields cache the last values seen, so UpdateBalloonAction can tell
        /// which registry values actually changed.
        /// </summary>
        private string titleText;
        private string titleBalloonText;

        private string actionText;
        private string actionBalloonText;

        /// <summary>
        /// Cast to ToolTipIcon when a balloon is shown, so 0 means no icon and 1 to 3 mean info,
        /// warning and error.
        /// </summary>
        private int actionIcon;

        private readonly RegistryWatcher registryWatcher;

        /// <summary>
        /// Never cleared, so only the first click on the icon or balloon is counted for the life of
        /// the process.
        /// </summary>
        private bool alreadyClicked;
        private static readonly PcdLog LOG = PcdLog.GetLogger(typeof(MainForm));

        /// <summary>
        /// Starts true and is cleared by the first click; Exit adds to the "ignore" counter only
        /// when no click happened.
        /// </summary>
        private bool ignoreOccured = true;

        public MainForm()
        {
            InitializeComponent();
            var rawBaseDirectory = AppSetting.REGISTRY_BASEDIRECTORY.StringValue;
            HKLMToolTipKeyName = rawBaseDirectory + "\\IMS\\Tooltip";

            // Make sure any tooltips registry value is deleted
            var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (writer != null)
            {
                // Clearing these before the watcher starts keeps leftover values from an earlier
                // run from showing a balloon or closing the new instance.
                writer.Write("action_balloon", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                writer.Write("title_balloon", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                writer.Write("close", 0, Microsoft.Win32.RegistryValueKind.DWord);
            }

            // read the title and action fields of the tooltip text
            var reader = RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (reader != null)
            {
                // Empty defaults mean a missing key still yields a hover text of just a newline.
                actionText = reader.Read("action", "");
                titleText = reader.Read("title", "");
            }

            titleBalloonText = "";
            actionBalloonText = "";

            actionIcon = 0;

            // For example, title "Update" and action "Restart needed" give "Update\nRestart
            // needed".
            string hoverText = buildHoverText();
            // Upper bound of tooltip text is set to 63 characters
            // If the tooltip text is longer, it will throw an exception
            if (hoverText.Length > 63)
            {
                hoverText = hoverText.Substring(0, 63);
            }

            icon = new NotifyIcon()
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Visible = true,
                Text = hoverText
            };

            icon.MouseClick += OnNotifyIconClick;
            icon.BalloonTipClicked += OnBalloonTipClicked;

            // Subscribed only after the icon exists, because OnRegistryChanged uses it.
            registryWatcher = RegistryWatcher.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (registryWatcher is not null)
            {
                registryWatcher.OnError += LogRegistryWatcherError;
                registryWatcher.OnRegistryValueChanged += OnRegistryChanged;
                // A change to any listed value runs OnRegistryChanged, which rereads all of them
                // rather than just the one named.
                registryWatcher.ListenForChanges("close", "close_balloon", "action_balloon", "action", "title_balloon", "title", "action_icon");
            }
            else
            {
                LOG.Error("Error when initializing the registry watcher.");
            }
            PlayStartupSound();
        }

        private void PlayStartupSound()
        {
            try
            {
                var reader = RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
                if (reader is null)
                {
                    return;
                }

                // "1" or any other nonzero number plays the sound; "0", a missing value or text
                // that fails TryParse leaves playSoundInt at 0 and stays silent.
                var rawValue = reader.Read("play_sound", null as string);
                bool playSoundParsed = int.TryParse(rawValue, out int playSoundInt);
                var onValue = playSoundInt != 0; // any non-zero number allows playing this sound

                bool playSoundEnabled = playSoundParsed && onValue;
                if (!playSoundEnabled)
                {
                    return;
                }

                SystemSounds.Exclamation.Play();
            }
            catch (ManagementException ex)
            {
                // Exception data is flattened into "key: k | value: v" lines, logged as "none"
                // when there are no entries.
                var collectedData = new List<string>(ex.Data.Count);
                foreach (DictionaryEntry item in ex.Data)
                {
                    collectedData.Add($"key: {item.Key} | value: {item.Value}");
                }

                var joined = "";
                collectedData.ForEach((pair) => { joined += pair + "\n"; });

                LOG.ErrorFormat("Exception: {0}\nData: {1}", ex, joined == "" ? "none" : joined);
                return;
            }
        }

        private void LogRegistryWatcherError(string errorMessage)
        {
            LOG.Error(errorMessage);
        }

        private string buildHoverText()
        {
            // A 40-character title, the newline and a 30-character action make 71 characters, cut
            // to the first 63.
            string hoverText = titleText + "\n" + actionText;
            if (hoverText.Length > 63)
            {
                hoverText = hoverText.Substring(0, 63);
            }
            return hoverText;
        }

        private void OnBalloonTipClicked(object sender, EventArgs e)
        {
            HandleIconClicked();
        }

        private void OnRegistryChanged(string valueChanged)
        {
            var reader = RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (reader is null)
            {
                return;
            }

            // Close takes priority over close_balloon, which takes priority over text updates;
            // each handler returns true only when it acted.
            if (CloseTrayIcon(reader))
            {
                return;
            }

            if (CloseBalloon(reader))
            {
                return;
            }

            UpdateBalloonAction(reader);
        }

        private bool CloseTrayIcon(RegistryReader reader)
        {
            // Any nonzero value counts, since Program's -quit handling increments it rather than
            // setting it to 1.
            var close = reader.Read("close", 0);
            if (close == 0)
            {
                return false;
            }

            var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (writer is null)
            {
                // Without a writer close cannot be reset, so the method returns false and the
                // change falls through to balloon handling.
                return false;
            }

            // Reset to 0 before exiting so the next instance, which also resets it, does not see a
            // stale close request.
            writer.Write("close", 0);
            Exit();

            return true;
        }

        private bool CloseBalloon(RegistryReader reader)
        {
            var closeBalloon = reader.Read("close_balloon", 0);
            if (closeBalloon == 0)
            {
                return false;
            }

            var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (writer is null)
            {
                return false;
            }

            // The icon stays hidden until HandleActionMessage makes it visible again;
            // close_balloon is reset to 0 between Pause and Resume on the watcher.
            icon.Visible = false;
            registryWatcher?.Pause();
            writer.Write("close_balloon", 0);

            registryWatcher?.Resume();
            return true;
        }

        private void UpdateBalloonAction(RegistryReader reader)
        {
            // Each changed value shows its own balloon, so several values changing at once can
            // show more than one balloon in a row.
            UpdateAction(reader, "action_balloon", ref actionBalloonText);
            UpdateAction(reader, "title_balloon", ref titleBalloonText);
            UpdateAction(reader, "action_icon");

            // Since we use 'icon.Text = hoverText', we have to make sure these are in agreement.
            UpdateAction(reader, "action", ref actionText);
            // Reading with a null default makes a deleted title count as a change. A changed
            // action alone also needs the hover text rebuilt.
            var titleTextNew = reader.Read("title", null as string);
            // The early return needs both an unchanged title and hover text that already matches a
            // rebuild, which catches an action change made just above.
            if (titleText == titleTextNew && icon.Text == buildHoverText())
            {
                return;
            }

            titleText = titleTextNew;
            icon.Text = buildHoverText();
        }

        private void UpdateAction(RegistryReader reader, string actionKey)
        {
            // Numeric overload for the icon type; a missing value reads as 0.
            int newIcon = reader.Read(actionKey, 0);
            if (actionIcon == newIcon)
            {
                return;
            }

            actionIcon = newIcon;
            HandleActionMessage(titleBalloonText, actionBalloonText, actionIcon);
        }

        private void UpdateAction(RegistryReader reader, string actionKey, ref string prevText)
        {
            string newText = reader.Read(actionKey, null as string);
            if (prevText == newText)
            {
                return;
            }

            prevText = newText;
            HandleActionMessage(titleBalloonText, prevText, actionIcon);
        }

        private void OnNotifyIconClick(object sender, MouseEventArgs e)
        {
            // Right and middle clicks are ignored.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            HandleIconClicked();

            // Runs on every left click, even after the click counter has stopped counting.
            LaunchUI();
        }

        private void HandleIconClicked()
        {
            // Ugly hot fix until the icons here or hidden everytime the agent's UI is visible to the user
            if (alreadyClicked)
            {
                return;
            }

            alreadyClicked = true; // to prevent reporting the same click multiple times

            ignoreOccured = false;

            WriteToRegistry("click_toast");
            WriteToRegistry("click");
        }

        private void HandleActionMessage(string title, string action, int tipIcon)
        {
            // Null or empty text shows nothing, so clearing a value only updates the cache.
            if (string.IsNullOrEmpty(action))
            {
                return;
            }

            icon.BalloonTipTitle = title;
            icon.BalloonTipText = action;
            icon.BalloonTipIcon = (ToolTipIcon)tipIcon;

            icon.Visible = true;
            icon.ShowBalloonTip(1);
        }

        private void WriteToRegistry(string keyInput)
        {
            // Counters are stored as strings; "4" becomes "5", while a missing or non-numeric
            // value restarts at "1".
            string value = "1";
            var reader = RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (reader is not null && int.TryParse(reader.Read(keyInput, null as string), out int numClicks))
            {
                value = (numClicks + 1).ToString("D");
            }

            var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, HKLMToolTipKeyName);
            if (writer is null)
            {
                return;
            }

            writer.Write(keyInput, value, Microsoft.Win32.RegistryValueKind.String);
        }

        private static void LaunchUI()
        {
            // Any running process named pcdrcui means the UI is already up, so nothing is started.
            var processes = Process.GetProcessesByName("pcdrcui");
            if (processes.Length > 0)
            {
                return;
            }

            var process = new Process
            {
                StartInfo = new ProcessStartInfo("pcdlauncher.exe", " -lloc imstrayicon")
            };

            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                // A failed start is only logged as a warning, so a click never throws out of the
                // event handler.
                LOG.Warn("imstrayicon exception: " + e);
            }
        }

        private void Exit()
        {
            if (ignoreOccured)
            {
                WriteToRegistry("ignore");
            }

            if (icon != null)
            {
                // Hidden explicitly because Environment.Exit ends the process without closing the
                // form or disposing the icon.
                icon.Visible = false;
            }

            if (registryWatcher is not null)
            {
                registryWatcher.Dispose();
            }

            // Ends the process directly with exit code 1, so Application.Run in Main never returns
            // normally.
            Environment.Exit(1);
        }
    }
}
