// Stand-in for the agent, the program that drives the tray icon: it writes one value into the
// tooltip key, a whole number as a DWord and other text as a string, or prints one value.
// Usage: agent NAME [VALUE]
using appupdatercommon.utilities;
using pcd.models.properties;
using System;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 2)
        {
            Console.Error.WriteLine("usage: agent NAME [VALUE]");
            return 2;
        }

        var keyName = AppSetting.REGISTRY_BASEDIRECTORY.StringValue + "\\IMS\\Tooltip";
        if (args.Length == 1)
        {
            Console.WriteLine(RegistryReader.Open(Registry.Hive.LOCAL_MACHINE, keyName)?.Read(args[0], ""));
            return 0;
        }

        var writer = RegistryWriter.Open(Registry.Hive.LOCAL_MACHINE, keyName);
        if (int.TryParse(args[1], out int number))
        {
            writer.Write(args[0], number);
        }
        else
        {
            writer.Write(args[0], args[1], Microsoft.Win32.RegistryValueKind.String);
        }
        return 0;
    }
}
