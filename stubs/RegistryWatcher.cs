// Stand-in for the maker's shared library appupdatercommon.utilities, which can't be had here.
// Mono has no registry change notification, so the named values are looked at a few times a
// second and each one that changed since the last look is reported.
using System;
using System.Collections.Generic;
using System.Threading;

namespace appupdatercommon.utilities
{
    public sealed class RegistryWatcher : IDisposable
    {
        private const int LookMilliseconds = 200;

        private readonly RegistryReader reader;
        // Events are raised on the thread that opened the watcher, through its context.
        private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly Dictionary<string, string> lastSeen = new Dictionary<string, string>();
        private readonly object gate = new object();
        private Timer timer;
        private bool paused;

        public event Action<string> OnError;
        public event Action<string> OnRegistryValueChanged;

        private RegistryWatcher(RegistryReader reader)
        {
            this.reader = reader;
        }

        /// <summary>Null when the key can't be opened.</summary>
        public static RegistryWatcher Open(Registry.Hive hive, string keyName)
        {
            var reader = RegistryReader.Open(hive, keyName);
            return reader == null ? null : new RegistryWatcher(reader);
        }

        public void ListenForChanges(params string[] valueNames)
        {
            lock (gate)
            {
                foreach (var name in valueNames)
                {
                    lastSeen[name] = null;
                }
                Look(false);
            }
            timer = new Timer(_ => Look(true), null, LookMilliseconds, LookMilliseconds);
        }

        public void Pause()
        {
            paused = true;
        }

        /// <summary>What was written during the pause is taken as seen, not reported.</summary>
        public void Resume()
        {
            Look(false);
            paused = false;
        }

        public void Dispose()
        {
            timer?.Dispose();
        }

        private void Look(bool report)
        {
            lock (gate)
            {
                try
                {
                    foreach (var name in new List<string>(lastSeen.Keys))
                    {
                        var value = reader.Read(name, null as string);
                        if (value == lastSeen[name])
                        {
                            continue;
                        }

                        lastSeen[name] = value;
                        if (report && !paused)
                        {
                            context.Post(_ => OnRegistryValueChanged?.Invoke(name), null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.Post(_ => OnError?.Invoke(ex.Message), null);
                }
            }
        }
    }
}
