// Stand-in for the maker's shared library appupdatercommon.utilities, which can't be had here.
namespace appupdatercommon.utilities
{
    public sealed class RegistryReader
    {
        private readonly Registry.Hive hive;
        private readonly string keyName;

        private RegistryReader(Registry.Hive hive, string keyName)
        {
            this.hive = hive;
            this.keyName = keyName;
        }

        /// <summary>Null when the key can't be opened.</summary>
        public static RegistryReader Open(Registry.Hive hive, string keyName)
        {
            using (var key = Registry.OpenKey(hive, keyName, false))
            {
                return key == null ? null : new RegistryReader(hive, keyName);
            }
        }

        /// <summary>The value where it is a DWord, else the default.</summary>
        public int Read(string name, int defaultValue)
        {
            return ReadRaw(name) is int value ? value : defaultValue;
        }

        /// <summary>The value's text, or the default where it is missing.</summary>
        public string Read(string name, string defaultValue)
        {
            return ReadRaw(name)?.ToString() ?? defaultValue;
        }

        private object ReadRaw(string name)
        {
            using (var key = Registry.OpenKey(hive, keyName, false))
            {
                return key?.GetValue(name);
            }
        }
    }
}
