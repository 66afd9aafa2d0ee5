// Stand-in for the maker's shared library appupdatercommon.utilities, which can't be had here.
// It works on the real Microsoft.Win32.Registry, which Mono keeps as files of its own.
using Microsoft.Win32;

namespace appupdatercommon.utilities
{
    public static class Registry
    {
        public enum Hive
        {
            LOCAL_MACHINE
        }

        // Mono shows another process's writes only once every handle on the key is closed, so
        // each caller opens, uses and disposes the key within one call.
        internal static RegistryKey OpenKey(Hive hive, string keyName, bool writable)
        {
            var root = Microsoft.Win32.Registry.LocalMachine;
            return writable ? root.CreateSubKey(keyName) : root.OpenSubKey(keyName);
        }
    }
}
