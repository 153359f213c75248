using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConveyorBelts.Tests;

// The start, as a player runs it: the built example fed console lines.
internal static class Start
{
    // Runs the built example with the lines as its input, in the given working folder (a fresh one when none is
    // given, removed afterwards), with the arguments given (such as --world FILE); gives what it printed.
    public static string Run(string input, string folder = null, string args = "")
    {
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        string exe = System.IO.Path.Combine(here.Parent.Parent.Parent.Parent.FullName, "example", "bin", here.Parent.Name, here.Name, "Example.dll");
        bool fresh = folder == null;
        folder ??= Directory.CreateTempSubdirectory("start-").FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{exe}\" {args}")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the example did not finish");
        if (fresh) Directory.Delete(folder, true);
        return output + error.Result;
    }
}
