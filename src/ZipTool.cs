/*
 * Describes archive contents and turns them into build actions that run 7-Zip to pack, unpack or
 * list archives. `ZipArchiveContents` collects entries of archive path, source file and
 * compression mode, and rejects duplicates on either side. Packing deletes any existing archive
 * first. It then adds default-compressed files in one 7-Zip run and uncompressed files in another,
 * feeding each run a list file written by a separate action. A final run renames entries whose
 * archive path differs from the source path. All runs are chained into a single action, so the
 * archive is produced in one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using NiceIO;

namespace Bee.BuildTools
{
    public class ZipArchiveContents
    {
        public enum Compression
        {
            Default,
            Uncompressed,
        }
        /// <summary>
        /// Each tuple lists the path inside the archive first and the source file second, the
        /// reverse of the argument order of `AddFileToArchive`.
        /// </summary>
        internal List<(NPath filepathInArchive, NPath file, Compression compression)> Entries { get; } = new List<(NPath filepathInArchive, NPath file, Compression compression)>();

        /// <summary>
        /// Both sets are kept so a duplicate destination and a duplicate source are each rejected.
        /// </summary>
        private readonly HashSet<NPath> _alreadyAddedFilePathsInArchive = new HashSet<NPath>();
        private readonly HashSet<NPath> _alreadyAddedFiles = new HashSet<NPath>();
        
        public ZipArchiveContents(params NPath[] files)
        {
            foreach (var file in files)
                AddFileToArchive(file);
        }
        public void AddFileToArchive(NPath file, Compression compression = Compression.Default)
        {
            // Only the file name is kept, so `out/bin/app.dll` is stored as `app.dll`, which then
            // needs a rename when packing.
            AddFileToArchive(file, file.FileName, compression);
        }
        public void AddFileToArchive(NPath file, NPath filePathInArchive, Compression compression = Compression.Default)
        {
            // Both checks run before anything is recorded, so a rejected call leaves the contents
            // unchanged.
            if (_alreadyAddedFilePathsInArchive.Contains(filePathInArchive))
                throw new Exception("The archive contains already a file at " + filePathInArchive.InQuotes() + "!");
                
            if (_alreadyAddedFiles.Contains(file))
                throw new Exception("The archive contains the file at " + file.InQuotes() + "!");
            
            Entries.Add((filePathInArchive, file, compression));
            _alreadyAddedFilePathsInArchive.Add(filePathInArchive);
            _alreadyAddedFiles.Add(file);
        }

        public static ZipArchiveContents From(params NPath[] files)
        {
            return new ZipArchiveContents(files);
        }

        public IEnumerable<NPath> SourceFiles => Entries.Select(e => e.file);
        public IEnumerable<NPath> ArchiveFiles => Entries.Select(e => e.filepathInArchive);
    }

    
    public static class ZipTool
    {
        public enum ArchiveType
        {
            SevenZip,
            Zip,
            Tar
        }

        /// <summary>
        /// Settable so callers can point at another 7-Zip binary; the default comes from the
        /// Stevedore artifact.
        /// </summary>
        public static NPath SevenZipExecutable { get; set; } = Stevedore.SevenZipExecutable.Path;
        
        /// <summary>
        /// Unpacking accepts more formats than packing, which is limited to the keys of
        /// `ExtensionToArchiveType`.
        /// </summary>
        private static readonly string[] AllowedExtensionsForUnpacking = new string[] {"zip", "7z", "tar", "rar", "aar", "jar"};
        /// <summary>
        /// The reverse lookup in `SetupPack(ArchiveType, …)` needs every `ArchiveType` value to
        /// appear here, or `First` throws.
        /// </summary>
        private static readonly Dictionary<string,ArchiveType> ExtensionToArchiveType = new Dictionary<string, ArchiveType>()
        {
            {"7z", ArchiveType.SevenZip},
            {"zip", ArchiveType.Zip},
            {"tar", ArchiveType.Tar},
        };
        
        private static void Setup7zInvocation(string actionName, IEnumerable<string> args7z, IEnumerable<NPath> targetFiles, IEnumerable<NPath> inputFiles, string preCommand = null)
        {
            Setup7zInvocations(actionName, new[] {args7z}, targetFiles, inputFiles, preCommand);
        }

        private static void Setup7zInvocations(string actionName, IEnumerable<IEnumerable<string>> argsPerInvocation, IEnumerable<NPath> targetFiles, IEnumerable<NPath> inputFiles, string preCommand = null)
        {
            var sevenZipInQuotes = SevenZipExecutable.InQuotesResolved();
            // Joining with `&&` stops the chain at the first failing invocation, for example `7z a
            // … && 7z rn …`.
            var command = argsPerInvocation.Select(args7z => sevenZipInQuotes + " " + args7z.SeparateWithSpace()).SeparateWith(" && ");
            // On non-Windows hosts the downloaded executable may lack its execute bit, so it is
            // set before each run.
            if (!HostPlatform.IsWindows)
                command = $"chmod +x {sevenZipInQuotes}; {command}";
            if (!string.IsNullOrEmpty(preCommand))
                command = $"{preCommand} {(HostPlatform.IsWindows?"&":";")} {command}";
            
            // The resolved 7-Zip executable is added as an input, so replacing it reruns the
            // action.
            Backend.Current.AddAction(actionName, targetFiles.ToArray(), inputFiles.Append(SevenZipExecutable.ResolveWithFileSystem()).ToArray(), command,
                Array.Empty<string>(), false, null, null, false, false, false, new[] {".*"});
        }

        public static NPath SetupUnpack(NPath zipFile, NPath targetDirectory = null)
        {
            if (!AllowedExtensionsForUnpacking.Contains(zipFile.Extension.ToLowerInvariant()))
                throw new ArgumentException("Can't unpack the specified zip file type. Allowed are: " + AllowedExtensionsForUnpacking.SeparateWithComma());
            
            if (targetDirectory == null)
                targetDirectory = zipFile + "_unpacked";
            
            // Wiping the target first keeps files from an earlier unpack from surviving, and on
            // Windows `2> nul` hides the error when the folder does not exist yet.
            var prevent7zFromOverwritingOlderOrSameFiles = HostPlatform.IsWindows
                ? "rmdir /s /q " + targetDirectory.InQuotes(SlashMode.Native) + " 2> nul"
                : "rm -rf " + targetDirectory.InQuotes(SlashMode.Native);
            
            Setup7zInvocation("UnpackZip",
                new[] {"x", zipFile.InQuotes(), "-o" + targetDirectory.InQuotes()},
                targetDirectory.AsEnumerable(),
                zipFile.AsEnumerable(),
                prevent7zFromOverwritingOlderOrSameFiles
            );
            Backend.Current.AddImplicitDependenciesToAllActionsWithInputsThatLiveIn(targetDirectory, targetDirectory);
            return targetDirectory;
        }
        
        public static NPath SetupListContents(NPath zipFile, NPath targetFile, string wildcard = null)
        {
            if (!AllowedExtensionsForUnpacking.Contains(zipFile.Extension.ToLowerInvariant()))
                throw new ArgumentException("Can't list contents of the specified zip file type. Allowed are: " + AllowedExtensionsForUnpacking.SeparateWithComma());
            
            // `l` lists, `-ba` drops headers and totals, and `-slt` prints one property line per
            // field.
            var args = new List<string>(new[] {"l", "-ba", "-slt"});
            if (!string.IsNullOrEmpty(wildcard))
                args.Add("-ir!" + wildcard);
            args.Add(zipFile.InQuotes());
            // The redirect is passed as a plain argument and only works because the command line
            // runs through a shell.
            args.Add($"> {targetFile}");

            Setup7zInvocation("UnpackZip", args,
                targetFile.AsEnumerable(),
                zipFile.AsEnumerable()
            );
            return targetFile;
        }

        private static NPath Create7zListFile(IEnumerable<NPath> content, string prefix)
        {
            // The list file is named after a hash of its contents, so different lists get distinct
            // files and identical lists share one path.
            var contentString = content.Select(x => x.ToString()).SeparateWith("\n");
            var hash = new KnuthHash();
            hash.Add(contentString);

            NPath targetFile = $"{Backend.Current.ArtifactsPath}/7z-lists/{prefix}_{hash.Value}.txt";

            Backend.Current.AddWriteTextAction(targetFile, contentString, "Write7zListFile");
            return targetFile;
        }

        public static NPath SetupPack(ArchiveType type, ZipArchiveContents archive)
        {
            // The output name depends only on the source file paths, not on archive paths or
            // compression, and is placed directly in the artifacts folder.
            string extension = ExtensionToArchiveType.First(e => e.Value == type).Key;
            var hash = new KnuthHash();
            hash.Add(archive.Entries.Select(e => e.file));
            return SetupPack($"{Backend.Current.ArtifactsPath}/{hash.Value}.{extension}", archive, type);
        }
        
        public static NPath SetupPack(NPath targetArchiveFile, ZipArchiveContents archive)
        {
            // The extension is lowercased first, so `out.ZIP` packs as zip, while an extension
            // such as `rar` throws.
            if (!ExtensionToArchiveType.TryGetValue(targetArchiveFile.Extension.ToLowerInvariant(), out var type))
                throw new ArgumentException("Can't pack to the specified zip file type. Allowed are: " + ExtensionToArchiveType.Keys.SeparateWithComma());
            
            return SetupPack(targetArchiveFile, archive, type);
        }
        
        public static NPath SetupPack(NPath targetArchiveFile, ZipArchiveContents archive, ArchiveType type)
        {
            if (archive.Entries.Empty())
                throw new Exception("No files have been added to the zip file!");
            
            // 7-Zip's `a` command adds to an existing archive, so a leftover archive would keep
            // stale entries without this delete.
            var prevent7zFromAddingAlreadyExistingFiles = HostPlatform.IsWindows
                ? "del /f /q " + targetArchiveFile.InQuotes(SlashMode.Native) + " 2> nul"
                : "rm -f " + targetArchiveFile.InQuotes(SlashMode.Native);

            var implicitInputs = new List<NPath>();
            var invocations = new List<string[]>();

            // These files are added under the paths given in the list file; the rename step later
            // moves them to their archive paths.
            var regularFilesWhereTargetLocationIsInferred = archive.Entries
                .Where(e => e.compression == ZipArchiveContents.Compression.Default)
                .Select(e => e.file)
                .ToArray();
            var archiveTypeSwitch = type switch
            {
                ArchiveType.SevenZip => "-t7z",
                ArchiveType.Zip => "-tzip",
                ArchiveType.Tar => "-ttar",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
            if (regularFilesWhereTargetLocationIsInferred.Any())
            {
                // For zip and tar an empty string is passed, which only adds a blank argument to
                // the command.
                var forceCompression = type == ArchiveType.SevenZip ? "-m0=lzma" : "";
                NPath listFile = Create7zListFile(regularFilesWhereTargetLocationIsInferred, "ac");
                invocations.Add(new[] {"a", archiveTypeSwitch, forceCompression, targetArchiveFile.InQuotes(SlashMode.Native), "@" + listFile.InQuotes()});
                implicitInputs.AddRange(regularFilesWhereTargetLocationIsInferred);
                implicitInputs.Add(listFile);
            }

            var noCompressionFilesWhereTargetLocationIsInferred = archive.Entries
                .Where(e => e.compression == ZipArchiveContents.Compression.Uncompressed)
                .Select(e => e.file)
                .ToArray();
            if (noCompressionFilesWhereTargetLocationIsInferred.Any())
            {
                // `-mx0` stores files without compressing them.
                var forceNoCompression = "-mx0"; // =tar also implies no compression
                NPath listFile = Create7zListFile(noCompressionFilesWhereTargetLocationIsInferred, "au");
                invocations.Add(new[] {"a", archiveTypeSwitch, forceNoCompression, targetArchiveFile.InQuotes(SlashMode.Native), "@" + listFile.InQuotes()});
                implicitInputs.AddRange(noCompressionFilesWhereTargetLocationIsInferred);
                implicitInputs.Add(listFile);
            }

            // For example, source `out/bin/app.dll` with archive path `app.dll` is renamed after
            // adding. The list file alternates old and new names, which is the pairing that 7-Zip
            // `rn` reads.
            var renamesRequired = archive.Entries.Where(e => e.file != e.filepathInArchive).ToArray();
            if (renamesRequired.Any())
            {
                var renameListFile = Create7zListFile(renamesRequired.SelectMany(e => new[]{e.file,e.filepathInArchive}), "rn");
                invocations.Add(new[] { "rn", archiveTypeSwitch, targetArchiveFile.InQuotes(), "@" + renameListFile.InQuotes() });
                implicitInputs.Add(renameListFile);
            }

            // The list files are inputs here, so their write actions run before packing starts.
            Setup7zInvocations("PackZip", invocations,
                targetArchiveFile.AsEnumerable(),
                implicitInputs,
                prevent7zFromAddingAlreadyExistingFiles
            );
            return targetArchiveFile;
        }
    }
}
