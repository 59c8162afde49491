/*
 * Base class for the tests below. Each test object gets a fresh temporary folder as the current
 * directory, and Dispose restores the earlier directory and deletes the folder with everything in
 * it. Run executes a command line through the shell, fails the test with its stderr on a nonzero
 * exit, and otherwise returns its stdout. Write creates any missing parent folders first.
 */
using System;
using System.IO;
using Bee.Core;
using Bee.Tools;
using Xunit;

// Every test works in a temporary folder that it makes the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bee.BuildTools.Tests
{
    public abstract class TempFolderTest : IDisposable
    {
        protected const string GitCommit = "git -c user.name=Test -c user.email=test@example.com commit -q --allow-empty -m commit";
        protected const string HgCommit = "touch a && hg add -q a && hg commit -u Test -m commit";

        readonly string _previousDirectory = Directory.GetCurrentDirectory();
        protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        protected TempFolderTest()
        {
            Directory.SetCurrentDirectory(Folder);
            // Backend.Current is one static instance, so entries left by an earlier test would
            // otherwise reach this test's assertions.
            Backend.Current.FilesInfluencingGraph.Clear();
            Backend.Current.ScannedInputs.Clear();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(Folder, true);
        }

        protected static string Run(string commandLine)
        {
            var result = Shell.Execute(commandLine);
            Assert.True(result.Success, commandLine + "\n" + result.StdErr);
            return result.StdOut;
        }

        protected static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
        }
    }
}
