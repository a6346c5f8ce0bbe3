// A sample update package (DUP) of the stand-in update server (stands in for a vendor driver/BIOS/app installer).
// prepare.sh compiles it with a generated part giving Package and ExitCode. It prints its arguments, appends them to
// the log named by a "/l=<path>" argument (as the BIOS installer's /l) and to env var PRISARIX_DUP_LOG if set, and
// exits with ExitCode.
using System;
using System.IO;

static partial class Dup
{
    static int Main(string[] args)
    {
        string line = string.Format("{0} [{1}] -> {2}", Package, string.Join(" ", args), ExitCode);
        Console.WriteLine(line);
        foreach (string arg in args)
        {
            if (arg.StartsWith("/l=", StringComparison.OrdinalIgnoreCase))
                Append(arg.Substring(3).Trim('"'), line);
        }
        Append(Environment.GetEnvironmentVariable("PRISARIX_DUP_LOG"), line);
        return ExitCode;
    }

    private static void Append(string path, string line)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Unable to write {0}: {1}", path, ex.Message);
        }
    }
}
