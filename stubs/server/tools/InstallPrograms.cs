// Setup step of the stand-in world: writes the programs a stand-in machine description lists in its [Uninstall]
// sections into the uninstall registry (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<KeyName>) of
// Mono's emulated registry, where the scan looks for installed apps. Usage: mono InstallPrograms.exe <machine file>
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class InstallPrograms
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono InstallPrograms.exe <machine file>");
            return 2;
        }

        var programs = new List<Dictionary<string, string>>();
        Dictionary<string, string> current = null;
        foreach (string raw in File.ReadAllLines(args[0]))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                continue;
            if (line[0] == '[')
            {
                current = line == "[Uninstall]" ? new Dictionary<string, string>() : null;
                if (current != null)
                    programs.Add(current);
                continue;
            }
            int equals = line.IndexOf('=');
            if (current != null && equals > 0)
                current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }

        foreach (Dictionary<string, string> program in programs)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + program["KeyName"]))
            {
                foreach (KeyValuePair<string, string> value in program)
                {
                    if (value.Key != "KeyName")
                        key.SetValue(value.Key, value.Value);
                }
            }
            Console.WriteLine("Installed program: {0} {1}", program["DisplayName"], program["DisplayVersion"]);
        }
        return 0;
    }
}
