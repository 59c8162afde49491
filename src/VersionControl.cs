/*
 * Detects whether the working directory is a git or Mercurial checkout and sets up build actions
 * that write a one-line revision summary to a file. Detection looks only at the current directory:
 * a `.git` entry, which may be a directory or a file, or a `.hg/dirstate` file.
 * `RegisterStateAsInfluencingGraph` registers the files whose changes mean the checked-out
 * revision has moved. For Mercurial that is the dirstate. For git it is the branch ref file named
 * by HEAD, which also covers a `.git` file that redirects to another git directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.Tools;
using NiceIO;


namespace Bee.BuildTools
{
    public static class VersionControl
    {
        public static NPath SetupWriteRevisionInfoFile(NPath outfile)
        {
            // Git is tried before Mercurial here, while `RegisterStateAsInfluencingGraph` tries
            // Mercurial first, so a tree holding both is handled differently by the two methods.
            if (IsGitRepository)
                return SetupWriteGitRevisionInfoFile(outfile);
            
            if (IsHgRepository)
                return SetupWriteHgRevisionInfoFile(outfile);
            
            throw new Exception("The neither git nor Hg repositories found to create revision file from");
        }
        /// <summary>
        /// A relative path resolved against the current directory; it is a file rather than a
        /// directory when the checkout points elsewhere through a `gitdir:` line.
        /// </summary>
        static readonly NPath k_GitDirOrFile = ".git";

        public static bool IsGitRepository => k_GitDirOrFile.Exists();

        public static NPath SetupWriteGitRevisionInfoFile(NPath outfile)
        {
            var gitString = $"git{HostPlatform.Exe}";
            // Asking git for the HEAD path gives the right location even when `.git` is a file
            // pointing at another git directory.
            var queryForHead = Shell.Execute(gitString + " rev-parse --git-path HEAD");
            if (!queryForHead.Success)
            {
                // Providing no revision information isn't an error, it may just mean that there
                // are no commits in the repo yet, for example
                return null;
            }

            var head = new NPath(queryForHead.StdOut.Trim());
            // With HEAD as input the action reruns on checkout; the output looks like `git:
            // 0123456789ab (HEAD -> topic)`, with a 12-character hash and only local branch names
            // decorated.
            Backend.Current.AddAction("QueryBranchInformation",
                outFiles: new[] {outfile},
                inputs: new[] {head},
                executableStringFormat: $"{gitString} log -1 --abbrev-commit --abbrev=12 --format=format:\"git: %h%d\" --decorate-refs=refs/heads > {outfile.InQuotes(SlashMode.Native)}"
                );
            
            Backend.Current.ScanInputsOfFileForCustomImplicitInputs(outfile, new CustomScannerInfo() { Keywords = new []{"ref:"}}, ".git");
            return outfile;
        }

        static readonly NPath k_HgDirstate = ".hg/dirstate";

        /// <summary>
        /// Unlike the git check this needs a file, not just any entry.
        /// </summary>
        public static bool IsHgRepository => k_HgDirstate.FileExists();

        public static NPath SetupWriteHgRevisionInfoFile(NPath outfile)
        {
            var hgString = $"hg{HostPlatform.Exe}";
            // The doubled braces are C# escapes, so Mercurial receives `{node|short} ({branch})`,
            // producing for example `0123456789ab (default)`.
            var executableStringFormat = hgString + $" --config extensions.largefiles= --config experimental.evolution=createmarkers log -r . -T \"{{node|short}} ({{branch}})\" > {outfile.InQuotes(SlashMode.Native)}";
            // An empty `HGRCPATH` keeps user configuration out, and `HGPLAIN` asks Mercurial for
            // output unaffected by user settings.
            var environmentVariables = new Dictionary<String, String>() { { "HGRCPATH", "" }, { "HGPLAIN", "1" } };
            Backend.Current.AddAction(
                "QueryBranchInformation", new[] {outfile}, new[] {k_HgDirstate},  executableStringFormat,
                environmentVariables: environmentVariables
            );
            return outfile;
        }

        public static void RegisterStateAsInfluencingGraph()
        {
            if (IsHgRepository)
            {
                Backend.Current.RegisterFileInfluencingGraph(k_HgDirstate);
            }
            else if (IsGitRepository)
            {
                if (k_GitDirOrFile.Attributes.HasFlag(FileAttributes.Directory))
                {
                    RegisterRefFromGitHeadFile(k_GitDirOrFile, k_GitDirOrFile.Combine("HEAD"));
                }
                else
                {
                    var gitDirFileContents = k_GitDirOrFile.ReadAllText();
                    // Matches a line such as `gitdir: /repo/.git/worktrees/wt`, and group 1 is the
                    // path after the prefix.
                    var match = Regex.Match(gitDirFileContents, "gitdir: (.*)");
                    if (match.Success)
                    {
                        var realGitDir = match.Groups[1].Value.ToNPath();
                        var realGitHeadFile = realGitDir.Combine("HEAD");

                        // Prefers the enclosing repository's `.git` directory, where shared refs
                        // live; if none is found, the nearest ancestor holding a HEAD file is used
                        // instead.
                        var gitDirForRealGitDir = realGitDir.ParentContaining(".git");
                        if (gitDirForRealGitDir != null)
                            gitDirForRealGitDir = gitDirForRealGitDir.Combine(".git");
                    
                        if (gitDirForRealGitDir == null)
                            gitDirForRealGitDir = realGitDir.ParentContaining("HEAD");
                    
                        if (gitDirForRealGitDir == null)
                        {
                            // Nothing is registered in this case, so revision changes will not
                            // trigger a graph rerun.
                            Console.Error.WriteLine("Unable to find state directory for " + realGitDir.InQuotes() + ", looked for a .git sub dir and a HEAD file");
                            return;
                        }
                        
                        RegisterRefFromGitHeadFile(gitDirForRealGitDir, realGitHeadFile);                        
                    }
                }
            }
            else
            {
                // Only a warning is printed, and the build goes on without VCS inputs.
                Console.WriteLine($@"Unable to determine VCS in use, tried looking for ""{k_HgDirstate}"" and ""{k_GitDirOrFile}"" but they did not exist.
The build program will not be able to properly re-run when your VCS state changes, fields and defines containing the revision and branch may be incorrect on incremental builds");                
            }
        }

        /// <summary>
        /// A HEAD of `ref: refs/heads/topic` registers `gitStateDir/refs/heads/topic`. A detached
        /// HEAD holds only a hash, does not match, and registers nothing.
        /// </summary>
        static void RegisterRefFromGitHeadFile(NPath gitStateDir, NPath gitHeadFile)
        {
            var refFileContents = gitHeadFile.ReadAllText();
            var match = Regex.Match(refFileContents, "ref: (.*)");
            if (match.Success)
            {
                var refFile = gitStateDir.Combine(match.Groups[1].Value);
                Backend.Current.RegisterFileInfluencingGraph(refFile);
            }
        }
    }
}
