using appupdatercommon.utilities;
using pcd.models.properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace imstrayicon.tests
{
    /// <summary>
    /// The jobs of the tray icon, driven through the registry key as the agent drives it. The
    /// key is emptied before each test.
    /// </summary>
    public class JobTests : IDisposable
    {
        private static readonly string KeyName = AppSetting.REGISTRY_BASEDIRECTORY.StringValue + "\\IMS\\Tooltip";
        private static readonly string ProgramDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private readonly List<MainForm> forms = new List<MainForm>();

        public JobTests()
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }

        public void Dispose()
        {
            foreach (var form in forms)
            {
                Field<RegistryWatcher>(form, "registryWatcher")?.Dispose();
                Field<NotifyIcon>(form, "icon").Dispose();
                form.Dispose();
            }
        }

        [Fact]
        public void Start_ClearsStaleValuesAndShowsTitleAndActionCutTo63()
        {
            var title = new string('t', 40);
            var action = new string('a', 40);
            Set("title", title);
            Set("action", action);
            Set("title_balloon", "stale title");
            Set("action_balloon", "stale text");
            Set("close", 3);

            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Assert.Equal("", Get("title_balloon"));
            Assert.Equal("", Get("action_balloon"));
            Assert.Equal("0", Get("close"));
            Assert.Equal((title + "\n" + action).Substring(0, 63), icon.Text);
        }

        [Fact]
        public void Balloon_ShowsTitleTextAndIconKindFromTheKey()
        {
            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Set("title_balloon", "Backup");
            Set("action_icon", 2);
            Set("action_balloon", "Backup finished");

            Assert.True(WaitFor(() => icon.BalloonTipText == "Backup finished"));
            Assert.Equal("Backup", icon.BalloonTipTitle);
            Assert.Equal(ToolTipIcon.Warning, icon.BalloonTipIcon);
        }

        [Fact]
        public void Balloon_EmptiedTextShowsNone()
        {
            var form = NewForm();
            var icon = Field<NotifyIcon>(form, "icon");
            Set("action_balloon", "Backup finished");
            Assert.True(WaitFor(() => icon.BalloonTipText == "Backup finished"));
            icon.Visible = false;

            Set("action_balloon", "");

            Assert.True(WaitFor(() => Field<string>(form, "actionBalloonText") == ""));
            Assert.False(icon.Visible);
        }

        [Fact]
        public void HoverText_FollowsActionAndTitle()
        {
            Set("title", "Agent");
            Set("action", "Idle");
            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Set("action", "Scanning");
            Assert.True(WaitFor(() => icon.Text == "Agent\nScanning"));

            Set("title", "Agent 2");
            Assert.True(WaitFor(() => icon.Text == "Agent 2\nScanning"));
        }

        [Fact]
        public void CloseBalloon_HidesTheIconAndResetsUntilTheNextBalloon()
        {
            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Set("close_balloon", 1);

            Assert.True(WaitFor(() => !icon.Visible && Get("close_balloon") == "0"));
            Set("action_balloon", "Backup finished");
            Assert.True(WaitFor(() => icon.Visible));
        }

        [Fact]
        public void Close_ResetsCloseCountsIgnoreAndExitsWith1()
        {
            Set("ignore", "4");
            using (var program = StartProgram(""))
            {
                Set("close", 1);

                Assert.True(program.WaitForExit(20000));
                Assert.Equal(1, program.ExitCode);
            }
            Assert.Equal("0", Get("close"));
            Assert.Equal("5", Get("ignore"));
        }

        private MainForm NewForm()
        {
            // As in Program.Main, no context is set before the form installs the Windows Forms one.
            SynchronizationContext.SetSynchronizationContext(null);
            var form = new MainForm();
            forms.Add(form);
            return form;
        }

        /// <summary>
        /// Starts the program as the README's start command does, through the copy of the runtime
        /// named imstrayicon, and waits until its watcher looks at the key.
        /// </summary>
        private static Process StartProgram(string arguments)
        {
            Set("close", 9);
            var program = Process.Start(new ProcessStartInfo(Path.Combine(ProgramDirectory, "imstrayicon"), "imstrayicon.exe " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = ProgramDirectory
            });
            Assert.True(WaitFor(() => Get("close") == "0"));
            Thread.Sleep(2000);
            return program;
        }

        private static T Field<T>(object owner, string name)
        {
            var field = owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return (T)field.GetValue(owner);
        }

        /// <summary>Writes as the agent does: a whole number as a DWord, text as a string.</summary>
        private static void Set(string name, object value)
        {
            var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, KeyName);
            if (value is int)
            {
                writer.Write(name, value);
            }
            else
            {
                writer.Write(name, value, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        private static string Get(string name)
        {
            return RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, KeyName)?.Read(name, null as string);
        }

        /// <summary>Pumps the message loop, where the watcher's events arrive, until done.</summary>
        private static bool WaitFor(Func<bool> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!done())
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
