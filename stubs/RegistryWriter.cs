// Stand-in for the maker's shared library appupdatercommon.utilities, which can't be had here.
using Microsoft.Win32;

namespace appupdatercommon.utilities
{
    public sealed class RegistryWriter
    {
        private readonly Registry.Hive hive;
        private readonly string keyName;

        private RegistryWriter(Registry.Hive hive, string keyName)
        {
            this.hive = hive;
            this.keyName = keyName;
        }

        /// <summary>Creates the key where it is missing.</summary>
        public static RegistryWriter Open(Registry.Hive hive, string keyName)
        {
            using (var key = Registry.OpenKey(hive, keyName, true))
            {
                return key == null ? null : new RegistryWriter(hive, keyName);
            }
        }

        public void Write(string name, object value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            using (var key = Registry.OpenKey(hive, keyName, true))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
