using System;
using System.Diagnostics;
using System.IO;

// Starts the example, the stand-in host, as its own process in a fresh copy of the build output,
// so every run has its own config file and data files and the plugin starts once, as in the game.
// prepare and inspect get that folder before and after the run.
static class Host
{
    public static string Run(Action<string> prepare = null, Action<string> inspect = null, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("discounty-thai-").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        prepare?.Invoke(dir);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(dir, "Example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        inspect?.Invoke(dir);
        Directory.Delete(dir, true);
        return output;
    }
}
