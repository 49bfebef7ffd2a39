/*
 * Starts the built show as its users do, with arguments, in a folder of the test's choosing, and
 * returns everything it printed. Output is redirected, so Spectre writes plain text 80 columns
 * wide. Folder() makes a new empty folder for a test's own files, FolderWith() one holding a
 * file.
 */
using System.Diagnostics;

namespace show.Tests;

internal static class Show
{
    // The checkout's root, where stubs/ lies, above tests/show.Tests/bin/Debug/net10.0.
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    public static string Run(params string[] arguments) => Run(arguments, Path.GetTempPath());

    public static string Run(string[] arguments, string folder, string input = "", Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "show.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment.Remove("DOCKER_HOST");
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + errors.Result;
    }

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "show-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        return folder;
    }

    // A new folder holding one file.
    public static string FolderWith(string name, string text)
    {
        var folder = Folder();
        System.IO.File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }
}
