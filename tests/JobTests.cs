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
        private static readonly string ProgramDirectory = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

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

        private MainForm NewForm()
        {
            // As in Program.Main, no context is set before the form installs the Windows Forms one.
            SynchronizationContext.SetSynchronizationContext(null);
            var form = new MainForm();
            forms.Add(form);
            return form;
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
