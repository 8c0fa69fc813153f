// Runs the example (the game's start as the host does it) in its own process and keeps what it printed per argument set.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

static class Example
{
    internal static readonly string GameDir = typeof(Example).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;

    static readonly ConcurrentDictionary<string, string> outputs = new ConcurrentDictionary<string, string>();

    internal static string Run(string args = "") => outputs.GetOrAdd(args, a =>
    {
        lock (outputs)
        {
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(GameDir, "Example.exe")}\" {a}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
    });

    /// <summary>
    /// The lines printed under "=== title ===", up to the next section.
    /// </summary>
    internal static string[] Section(string output, string title) => output.Split('\n')
        .SkipWhile(a => a != $"=== {title} ===").Skip(1).TakeWhile(a => !a.StartsWith("=== ")).Where(a => a.Length > 0).ToArray();
}
