// Stand-in for the maker's shared library pcd.models.properties, which can't be had here.
// A setting is read by its name from the program's config file (App.config).
using System.Configuration;

namespace pcd.models.properties
{
    public sealed class AppSetting
    {
        public static readonly AppSetting REGISTRY_BASEDIRECTORY = new AppSetting(nameof(REGISTRY_BASEDIRECTORY));

        private readonly string name;

        private AppSetting(string name)
        {
            this.name = name;
        }

        public string StringValue => ConfigurationManager.AppSettings[name];
    }
}
