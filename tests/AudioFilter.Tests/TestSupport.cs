using System.Diagnostics;

// The tests point the user's application-data folder at a folder of their own, which is
// process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioFilter.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a new empty folder.
    /// </summary>
    public static string UseNewAppDataFolder()
    {
        string dir = NewTempFolder();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    public static string NewTempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "audiofilter-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Runs a program to the end and returns what it wrote to standard error.
    /// </summary>
    public static string Run(string program, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var output = process.StandardOutput.ReadToEndAsync();
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        output.Wait();
        Assert.True(process.ExitCode == 0, $"{program} {args} failed: {errors}");
        return errors;
    }
}
