// Stand-in for Bee.Core, the build framework's backend. It builds no graph: it runs each action at
// once, in the order it is added, and keeps what it is told to register or scan in lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Tools;
using NiceIO;

namespace Bee.Core
{
    public class CustomScannerInfo
    {
        public string[] Keywords { get; set; }
    }

    /// <summary>
    /// Knuth's 64-bit multiplicative hash over the text added; a path adds its text.
    /// </summary>
    public class KnuthHash
    {
        public ulong Value { get; private set; } = 3074457345618258791ul;

        public void Add(string text)
        {
            foreach (var c in text)
                Value = (Value + c) * 3074457345618258799ul;
        }

        public void Add(IEnumerable<NPath> paths)
        {
            foreach (var path in paths)
                Add(path.ToString());
        }
    }

    public class Backend
    {
        public static Backend Current { get; } = new Backend();

        public NPath ArtifactsPath => "artifacts";

        public List<NPath> FilesInfluencingGraph { get; } = new List<NPath>();

        /// <summary>
        /// Each entry is an input of a scanned file's action, with the scanner and the folder its
        /// findings are resolved against.
        /// </summary>
        public List<(NPath input, CustomScannerInfo scanner, NPath baseDirectory)> ScannedInputs { get; } = new List<(NPath, CustomScannerInfo, NPath)>();

        readonly Dictionary<NPath, NPath[]> _inputsOfOutput = new Dictionary<NPath, NPath[]>();

        /// <summary>
        /// Runs the command line, the format string then any arguments, through the shell. The
        /// real backend's further options are accepted and not used here.
        /// </summary>
        public void AddAction(string actionName, NPath[] outFiles, NPath[] inputs, string executableStringFormat,
            string[] arguments = null, bool unusedFlag = false, Dictionary<string, string> environmentVariables = null, params object[] unusedOptions)
        {
            foreach (var outFile in outFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outFile.ToString())));
                _inputsOfOutput[outFile] = inputs;
            }

            var result = Shell.Execute(new[] {executableStringFormat}.Concat(arguments ?? Array.Empty<string>()).SeparateWithSpace(), environmentVariables);
            if (!result.Success)
                throw new Exception($"Action {actionName} failed: {executableStringFormat}\n{result.StdOut}{result.StdErr}");
        }

        public void AddWriteTextAction(NPath file, string text, string actionName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.ToString())));
            File.WriteAllText(file.ToString(), text);
        }

        public void ScanInputsOfFileForCustomImplicitInputs(NPath file, CustomScannerInfo scanner, NPath baseDirectory)
        {
            foreach (var input in _inputsOfOutput[file])
                ScannedInputs.Add((input, scanner, baseDirectory));
        }

        public void RegisterFileInfluencingGraph(NPath file) => FilesInfluencingGraph.Add(file);

        /// <summary>
        /// Actions here run as they are added, so later ones already find the directory filled.
        /// </summary>
        public void AddImplicitDependenciesToAllActionsWithInputsThatLiveIn(NPath directory, NPath dependency)
        {
        }
    }
}
