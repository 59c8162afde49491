// Stand-in for Bee.Tools, the build framework's host helpers: the host platform from the running
// OS, and a shell that runs a command line through /bin/sh and gives its result.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Bee.Tools
{
    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
        public static string Exe => IsWindows ? ".exe" : "";
    }

    public static class Shell
    {
        public class ExecuteResult
        {
            public bool Success { get; init; }
            public string StdOut { get; init; }
            public string StdErr { get; init; }
        }

        public static ExecuteResult Execute(string commandLine, Dictionary<string, string> environmentVariables = null)
        {
            var startInfo = new ProcessStartInfo("/bin/sh", new[] {"-c", commandLine});
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            foreach (var variable in environmentVariables ?? new Dictionary<string, string>())
                startInfo.Environment[variable.Key] = variable.Value;

            using var process = Process.Start(startInfo);
            var stdErr = process.StandardError.ReadToEndAsync();
            var stdOut = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new ExecuteResult {Success = process.ExitCode == 0, StdOut = stdOut, StdErr = stdErr.Result};
        }
    }
}
