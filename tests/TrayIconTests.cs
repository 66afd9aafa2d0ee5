/*
 * Checks the tray icon program through the registry key it shares with the agent. Each test writes
 * values with Set, then checks the form's NotifyIcon, private fields read by reflection, or values
 * read back with Get. In-process tests build a MainForm and pump messages in WaitFor, because the
 * watcher's change events are posted to the form's thread. Clicks are simulated by invoking
 * NotifyIcon's non-public event raisers, and process tests start the program as a child and check
 * its exit code. Some tests swap PATH and Console.Error, which Dispose puts back.
 */
using appupdatercommon.utilities;
using pcd.models.properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace imstrayicon.tests
{
    /// <summary>
    /// The tray icon's behaviour, driven through the registry key as the agent drives it. The
    /// key is emptied before each test.
    /// </summary>
    public class TrayIconTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly string KeyName = AppSetting.REGISTRY_BASEDIRECTORY.StringValue + "\\IMS\\Tooltip";

        private readonly List<MainForm> forms = new List<MainForm>();
        /// <summary>
        /// PATH as it was when this instance was made: UseLauncherThatRecords builds on it and
        /// Dispose restores it.
        /// </summary>
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private readonly TextWriter error = Console.Error;

        public TrayIconTests()
        {
            // xUnit makes a new instance for each test, so this runs before each one, and false
            // makes a missing key no error.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }

        public void Dispose()
        {
            foreach (var form in forms)
            {
                // The watcher's timer keeps polling until it is disposed, so without this it would
                // go on into later tests.
                Field<RegistryWatcher>(form, "registryWatcher")?.Dispose();
                Field<NotifyIcon>(form, "icon").Dispose();
                form.Dispose();
            }
            Environment.SetEnvironmentVariable("PATH", path);
            Console.SetError(error);
        }

        [Fact]
        public void Start_ClearsStaleValuesAndShowsTitleAndActionCutTo63()
        {
            // 40 + 1 + 40 = 81 characters, so the expected hover text is the first 63: 40 t's, the
            // newline and 22 a's.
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

            // The title and icon kind are written before the text, so the checks made after the
            // wait expect them to be in place.
            Set("title_balloon", "Backup");
            // 2 is the value of ToolTipIcon.Warning.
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
            // Hidden by hand, so that if the emptied text were shown as a balloon, the icon would
            // become visible and the last check would fail.
            icon.Visible = false;

            Set("action_balloon", "");

            // The field turning empty shows that the change was handled, so the visibility check
            // is not made too early.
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
            // Written as text; the program is expected to raise it by one, to "5".
            Set("ignore", "4");
            using (var program = StartProgram())
            {
                Set("close", 1);

                // WaitForExit returns false after 20 seconds, so the test fails instead of
                // hanging.
                Assert.True(program.WaitForExit(20000));
                Assert.Equal(1, program.ExitCode);
            }
            Assert.Equal("0", Get("close"));
            Assert.Equal("5", Get("ignore"));
        }

        [Fact]
        public void LeftClick_CountsOnceAndLaunchesTheUIEachTime()
        {
            var launched = UseLauncherThatRecords();
            // Text, not a DWord. The right click must leave it at "4", and the two left clicks
            // must raise it only to "5".
            Set("click", "4");
            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Raise(icon, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            Assert.Equal("4", Get("click"));
            Raise(icon, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Raise(icon, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

            Assert.Equal("5", Get("click"));
            Assert.Equal("1", Get("click_toast"));
            // The script appends one line per run, so two lines mean the launcher ran for each
            // click. The launch can finish after the click returns, hence the wait.
            Assert.True(WaitFor(() => File.Exists(launched) && File.ReadAllLines(launched).Length == 2));
            Assert.Equal("-lloc imstrayicon", File.ReadAllLines(launched)[0]);
        }

        [Fact]
        public void LeftClick_LaunchesNothingWhilePcdrcuiRuns()
        {
            var launched = UseLauncherThatRecords();
            var pcdrcui = Path.Combine(Path.GetDirectoryName(launched), "pcdrcui");
            // A copy of sleep named pcdrcui gives a running process of that name for 30 seconds.
            File.Copy("/bin/sleep", pcdrcui);
            using (var ui = Process.Start(pcdrcui, "30"))
            {
                Raise(Field<NotifyIcon>(NewForm(), "icon"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                ui.Kill();
            }
            // Gives any launch the click started time to write its file before the check.
            Thread.Sleep(1000);
            Assert.False(File.Exists(launched));
        }

        [Fact]
        public void LeftClick_FailedLaunchIsCountedAndLogged()
        {
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            var log = new StringWriter();
            // The PcdLog stub writes "time LEVEL logger: message" to Console.Error, so the warning
            // lands in this writer.
            Console.SetError(log);

            Raise(Field<NotifyIcon>(NewForm(), "icon"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

            Assert.Equal("1", Get("click"));
            Assert.Contains("WARN imstrayicon.MainForm: imstrayicon exception", log.ToString());
        }

        [Fact]
        public void BalloonClick_CountsOnceAndLaunchesNothing()
        {
            var launched = UseLauncherThatRecords();
            // Not a number. After two balloon clicks the test expects "1", the same count an empty
            // key gives after one click.
            Set("click", "not a number");
            var icon = Field<NotifyIcon>(NewForm(), "icon");

            Raise(icon, "OnBalloonTipClicked", EventArgs.Empty);
            Raise(icon, "OnBalloonTipClicked", EventArgs.Empty);

            Assert.Equal("1", Get("click"));
            Assert.Equal("1", Get("click_toast"));
            Thread.Sleep(1000);
            Assert.False(File.Exists(launched));
        }

        [Fact]
        public void Quit_MakesTheRunningInstanceCloseItself()
        {
            // With no instance running and the key deleted, -quit must still exit with 0 and leave
            // close unwritten.
            using (var quitAlone = Start("-quit"))
            {
                Assert.True(quitAlone.WaitForExit(20000));
                Assert.Equal(0, quitAlone.ExitCode);
            }
            Assert.Null(Get("close"));

            using (var program = StartProgram())
            using (var quit = Start("-quit"))
            {
                // The quitting process exits with 0, and the running instance exits with 1, the
                // same code a close through the key gives.
                Assert.True(quit.WaitForExit(20000));
                Assert.Equal(0, quit.ExitCode);
                Assert.True(program.WaitForExit(20000));
                Assert.Equal(1, program.ExitCode);
            }

            // Without the key, close can't be raised, so the running instance is killed instead.
            using (var program = StartProgram())
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
                // Dispose here does not wait; only the running instance's exit is checked.
                Start("-quit").Dispose();
                Assert.True(program.WaitForExit(20000));
            }
        }

        private MainForm NewForm()
        {
            // As in Program.Main, no context is set before the form installs the Windows Forms one.
            SynchronizationContext.SetSynchronizationContext(null);
            // The stub watcher posts events to the context current when it is opened, so the
            // context in place here decides where the events run.
            var form = new MainForm();
            forms.Add(form);
            return form;
        }

        /// <summary>Starts the program as the README's start command does, through the runtime copy named imstrayicon.</summary>
        private static Process Start(string arguments)
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            return Process.Start(new ProcessStartInfo(Path.Combine(directory, "imstrayicon"), "imstrayicon.exe " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = directory
            });
        }

        /// <summary>Starts an instance and waits until it has cleared close and its watcher looks at the key.</summary>
        private static Process StartProgram()
        {
            // Any nonzero value works: seeing it turn to 0 shows the new instance has started and
            // reset close.
            Set("close", 9);
            var program = Start("");
            Assert.True(WaitFor(() => Get("close") == "0"));
            // The watcher takes whatever it finds at its first look as already seen and never
            // reports it, so this pause lets the watcher start before the test writes.
            Thread.Sleep(2000);
            return program;
        }

        /// <summary>Puts first on PATH a pcdlauncher.exe that writes its arguments to the returned file.</summary>
        private string UseLauncherThatRecords()
        {
            // A fresh folder for each call, so no launched file is left over from another test.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var launcher = Path.Combine(directory, "pcdlauncher.exe");
            File.WriteAllText(launcher, "#!/bin/sh\necho $@ >> " + directory + "/launched\n");
            Process.Start("chmod", "+x " + launcher).WaitForExit();
            // Built on the saved PATH, so repeated calls don't pile up folders.
            Environment.SetEnvironmentVariable("PATH", directory + ":" + path);
            return Path.Combine(directory, "launched");
        }

        /// <summary>Raises an event of the icon as the NotifyIcon does.</summary>
        private static void Raise(NotifyIcon icon, string method, EventArgs args)
        {
            // The raiser is looked up by name among the non-public instance methods, so its
            // handlers run on this thread as they would for a real click.
            typeof(NotifyIcon).GetMethod(method, Private).Invoke(icon, new object[] { args });
        }

        private static T Field<T>(object owner, string name)
        {
            // Reads a non-public instance field declared on the owner's own type and casts it to
            // T.
            return (T)owner.GetType().GetField(name, Private).GetValue(owner);
        }

        /// <summary>Writes as the agent does: a whole number as a DWord, text as a string.</summary>
        private static void Set(string name, object value)
        {
            // Open creates the key if the constructor deleted it. An int is written as a DWord and
            // anything else as a string.
            RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, KeyName)
                .Write(name, value, value is int ? Microsoft.Win32.RegistryValueKind.DWord : Microsoft.Win32.RegistryValueKind.String);
        }

        private static string Get(string name)
        {
            // Null when the key or the value is missing. A DWord comes back as decimal text, so 0
            // reads as "0".
            return RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, KeyName)?.Read(name, null as string);
        }

        /// <summary>Pumps the message loop, where the watcher's events arrive, until done.</summary>
        private static bool WaitFor(Func<bool> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!done())
            {
                // Gives up after about 10 seconds, and the caller's assert turns the false into a
                // failure.
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    return false;
                }
                // Runs the events the watcher posted through the Windows Forms context. Without
                // pumping, they stay in the queue.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
