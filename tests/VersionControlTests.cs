/*
 * Checks VersionControl against real git and Mercurial repositories built by shell commands in the
 * temporary folder. The tests cover which tool the revision file comes from and its exact text,
 * and the scanned input that ties a git revision file to HEAD. They also cover which state file is
 * registered as influencing the graph for each kind of checkout, and what happens with no
 * repository at all.
 */
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;
using Xunit;

namespace Bee.BuildTools.Tests
{
    public class VersionControlTests : TempFolderTest
    {
        [Fact]
        public void RevisionFilePrefersGitThenHgElseThrows()
        {
            // With only a Mercurial repository present, the expected text is the 12-digit node and
            // the branch, with no prefix.
            Run("hg init && hg branch -q feature && " + HgCommit);
            Assert.Matches(@"^[0-9a-f]{12} \(feature\)$", VersionControl.SetupWriteRevisionInfoFile("hg.txt").ReadAllText());

            // Now the same folder holds both .git and .hg, and the "git:" prefix expected here
            // shows that git is chosen.
            Run("git init -q -b main && " + GitCommit);
            Assert.Matches(@"^git: [0-9a-f]{12} \(main\)$", VersionControl.SetupWriteRevisionInfoFile("git.txt").ReadAllText());

            // The new subfolder holds neither .git nor .hg itself, although its parent holds both,
            // and the call is still expected to throw.
            Directory.SetCurrentDirectory(Directory.CreateDirectory("neither").FullName);
            Assert.Throws<Exception>(() => VersionControl.SetupWriteRevisionInfoFile("none.txt"));
        }

        [Fact]
        public void GitRevisionFileNamesCommitAndBranchesAndScansHead()
        {
            Run("git init -q -b feature && " + GitCommit + " && git branch other");

            var revisionFile = VersionControl.SetupWriteGitRevisionInfoFile("out/revision.txt");

            var commit = Run("git rev-parse --short=12 HEAD").Trim();
            // Listing both branches that point at the commit may give either order, so the pattern
            // accepts both.
            Assert.Matches($@"^git: {commit} \((feature, other|other, feature)\)$", revisionFile.ReadAllText());
            var (input, scanner, baseDirectory) = Assert.Single(Backend.Current.ScannedInputs);
            // HEAD starts with "ref:" followed by the branch it points to, resolved under .git, so
            // a branch switch changes what the scan finds.
            Assert.Equal((".git/HEAD", ".git"), (input.ToString(), baseDirectory.ToString()));
            Assert.Equal(new[] {"ref:"}, scanner.Keywords);
        }

        [Fact]
        public void GitRevisionFileIsNullWhereGitCannotReadTheRepository()
        {
            // An empty .git folder is not a repository git can read, so the call must give null
            // and leave no file behind.
            Directory.CreateDirectory(".git");
            Assert.Null(VersionControl.SetupWriteGitRevisionInfoFile("revision.txt"));
            Assert.False(File.Exists("revision.txt"));
        }

        [Fact]
        public void HgRevisionFileNamesNodeAndBranchWithoutUserConfiguration()
        {
            Run("hg init && hg branch -q feature && " + HgCommit);
            var node = Run("hg log -r . -T '{node|short}'");
            // The alias would turn any log call into "user configuration", and HGRCPATH makes hg
            // read it. The exact match below therefore shows the revision call ignores user
            // settings. The variable is process-wide, hence the reset in finally.
            Write("user.hgrc", "[alias]\nlog = !echo user configuration\n");
            Environment.SetEnvironmentVariable("HGRCPATH", Path.GetFullPath("user.hgrc"));
            try
            {
                Assert.Equal($"{node} (feature)", VersionControl.SetupWriteHgRevisionInfoFile("out/revision.txt").ReadAllText());
            }
            finally
            {
                Environment.SetEnvironmentVariable("HGRCPATH", null);
            }
        }

        /// <summary>
        /// The expected files are as follows. A plain checkout gives its branch ref. With .hg
        /// beside .git, Mercurial's dirstate is expected instead. A worktree gives the ref inside
        /// the main repository. A separate git dir gives the ref under that folder. A detached HEAD
        /// gives nothing.
        /// </summary>
        [Theory]
        [InlineData("git init -q -b feature repo && cd repo && " + GitCommit, "repo/.git/refs/heads/feature")]
        [InlineData("git init -q -b feature repo && cd repo && " + GitCommit + " && hg init && " + HgCommit, "repo/.hg/dirstate")]
        [InlineData("git init -q -b main main && cd main && " + GitCommit + " && git worktree add -q -b feature ../repo", "main/.git/refs/heads/feature")]
        [InlineData("git init -q -b feature --separate-git-dir state repo && cd repo && " + GitCommit, "state/refs/heads/feature")]
        [InlineData("git init -q -b feature repo && cd repo && " + GitCommit + " && git checkout -q --detach", null)]
        public void RegisterStateRegistersTheRefOfTheCheckout(string setup, string expected)
        {
            Run(setup);
            Directory.SetCurrentDirectory("repo");

            VersionControl.RegisterStateAsInfluencingGraph();

            // Registered paths may be relative to "repo", so both sides are compared as full
            // paths.
            Assert.Equal(expected == null ? new string[0] : new[] {Path.Combine(Folder, expected)},
                Backend.Current.FilesInfluencingGraph.Select(f => Path.GetFullPath(f.ToString())));
        }

        [Fact]
        public void RegisterStateWithoutRepositoryOnlyTellsSo()
        {
            var output = new StringWriter();
            var previousOutput = Console.Out;
            // Output is captured to check the message, and restored in finally so that a throw
            // cannot leave Console redirected.
            Console.SetOut(output);
            try
            {
                VersionControl.RegisterStateAsInfluencingGraph();
            }
            finally
            {
                Console.SetOut(previousOutput);
            }
            Assert.Contains("Unable to determine VCS in use", output.ToString());
            Assert.Empty(Backend.Current.FilesInfluencingGraph);
        }
    }
}
