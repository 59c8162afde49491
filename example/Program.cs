// A build program on the library, run from the root of a git or Mercurial work tree:
//   dotnet run --project <this folder> -- <archive.7z|.zip|.tar> <file>...
using System;
using System.Linq;
using Bee.BuildTools;
using Bee.Core;
using NiceIO;

var revisionFile = VersionControl.SetupWriteRevisionInfoFile("artifacts/revision.txt");
VersionControl.RegisterStateAsInfluencingGraph();
var archive = ZipTool.SetupPack(args[0], ZipArchiveContents.From(args.Skip(1).Select(a => a.ToNPath()).ToArray()));
var listing = ZipTool.SetupListContents(archive, "artifacts/listing.txt");
var unpacked = ZipTool.SetupUnpack(archive);

Console.WriteLine(revisionFile.ReadAllText());
foreach (var file in Backend.Current.FilesInfluencingGraph)
    Console.WriteLine($"registered: {file}");
Console.WriteLine($"archive: {archive}\nlisting: {listing}\nunpacked: {unpacked}");
