/*
 * Checks ZipArchiveContents and ZipTool with the 7z command on real files in the temporary folder.
 * The tests cover entry order and repeated entries, packing into each supported type and unpacking
 * to the right archive paths, and the compression method shown in listings. They also cover naming
 * an archive by its type alone, wildcard listings, clearing an old unpack folder, and refusing
 * unknown extensions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NiceIO;
using Xunit;
using static Bee.BuildTools.ZipArchiveContents.Compression;

namespace Bee.BuildTools.Tests
{
    public class ZipToolTests : TempFolderTest
    {
        [Fact]
        public void ContentsKeepOrderAndRejectRepeatsUnchanged()
        {
            // A source given without an archive path is stored under its file name, so "dir/a.txt"
            // becomes "a.txt".
            var contents = ZipArchiveContents.From("dir/a.txt", "b.txt");
            contents.AddFileToArchive("c.txt", "sub/c.txt", Uncompressed);

            // Both a repeated archive path and a repeated source throw. Assert.Throws needs
            // exactly Exception, not a subclass, and the lists below show neither call added
            // anything.
            Assert.Throws<Exception>(() => contents.AddFileToArchive("other/a.txt"));
            Assert.Throws<Exception>(() => contents.AddFileToArchive("b.txt", "elsewhere/b.txt"));
            Assert.Equal(new NPath[] {"dir/a.txt", "b.txt", "c.txt"}, contents.SourceFiles);
            Assert.Equal(new NPath[] {"a.txt", "b.txt", "sub/c.txt"}, contents.ArchiveFiles);
        }

        /// <summary>
        /// Each case gives the method name that 7z lists for the compressed entry and for the
        /// Uncompressed one. Tar has neither, so its listing is not checked.
        /// </summary>
        [Theory]
        [InlineData("7z", "LZMA:", "Copy")]
        [InlineData("zip", "Deflate", "Store")]
        [InlineData("tar", null, null)]
        public void PackPutsEveryFileAtItsArchivePath(string extension, string packedMethod, string storedMethod)
        {
            Write("dir/a.txt", new string('a', 1000));
            Write("b.txt", "stored");
            var contents = new ZipArchiveContents("dir/a.txt");
            contents.AddFileToArchive("b.txt", "sub/b.txt", Uncompressed);

            var archive = ZipTool.SetupPack("out/files." + extension, contents);
            ZipTool.SetupUnpack(archive, "out/unpacked");

            // The files are sorted because the file system returns them in no fixed order. Exactly
            // two files are expected, each at its archive path.
            Assert.Equal(new[] {"out/unpacked/a.txt", "out/unpacked/sub/b.txt"}, Directory.GetFiles("out/unpacked", "*", SearchOption.AllDirectories).Order());
            Assert.Equal(new string('a', 1000), File.ReadAllText("out/unpacked/a.txt"));
            Assert.Equal("stored", File.ReadAllText("out/unpacked/sub/b.txt"));
            if (packedMethod == null)
                return;
            var listing = ZipTool.SetupListContents(archive, "out/listing.txt").ReadAllText();
            // The group (.+\n)* cannot cross an empty line, so the Method must appear in the same
            // block of lines as the Path.
            Assert.Matches($@"Path = a\.txt\n(.+\n)*Method = {packedMethod}", listing);
            Assert.Matches($@"Path = sub/b\.txt\n(.+\n)*Method = {storedMethod}", listing);
        }

        [Fact]
        public void PackRefusesOtherTypesAndEmptyContents()
        {
            // An unknown type is refused with an ArgumentException whose message lists the types
            // that can be packed. Empty contents give a plain Exception instead.
            var error = Assert.Throws<ArgumentException>(() => ZipTool.SetupPack("files.gz", ZipArchiveContents.From("a.txt")));
            Assert.Contains("7z, zip, tar", error.Message);
            Assert.Throws<Exception>(() => ZipTool.SetupPack("files.zip", new ZipArchiveContents()));
        }

        [Fact]
        public void PackByTypeNamesTheArchiveByItsSourcePaths()
        {
            Write("a.txt", "a");
            var archive = ZipTool.SetupPack(ZipTool.ArchiveType.Tar, ZipArchiveContents.From("a.txt"));
            var contents = new ZipArchiveContents();
            contents.AddFileToArchive("a.txt", "elsewhere/a.txt");

            // Only the archive path differs here, so getting the same archive back shows the name
            // under artifacts depends on the source paths alone.
            Assert.Equal(archive, ZipTool.SetupPack(ZipTool.ArchiveType.Tar, contents));
            Assert.Matches(@"^artifacts/\d+\.tar$", archive.ToString());
            Assert.Contains("Type = tar", Run($"7z l {archive}"));
        }

        [Fact]
        public void ListContentsKeepsTheEntriesMatchingTheWildcard()
        {
            Write("a.txt", "a");
            Write("b.log", "b");
            var archive = ZipTool.SetupPack("files.zip", ZipArchiveContents.From("a.txt", "b.log"));

            var all = ZipTool.SetupListContents(archive, "out/all.txt").ReadAllText();
            var matching = ZipTool.SetupListContents(archive, "out/matching.txt", "*.txt").ReadAllText();

            // Entries are expected in the order they were packed, and the wildcard keeps only
            // a.txt.
            Assert.Equal(new[] {"Path = a.txt", "Path = b.log"}, Regex.Matches(all, "Path = .*").Select(m => m.Value));
            Assert.Equal(new[] {"Path = a.txt"}, Regex.Matches(matching, "Path = .*").Select(m => m.Value));
        }

        [Fact]
        public void UnpackClearsWhatAnEarlierUnpackLeft()
        {
            Write("a.txt", "a");
            // This file sits in the default unpack folder, the archive path plus "_unpacked". It
            // must be gone after unpacking.
            Write("files.7z_unpacked/left.txt", "left");
            var archive = ZipTool.SetupPack("files.7z", ZipArchiveContents.From("a.txt"));

            Assert.Equal("files.7z_unpacked", ZipTool.SetupUnpack(archive).ToString());
            Assert.Equal(new[] {"files.7z_unpacked/a.txt"}, Directory.GetFiles("files.7z_unpacked"));
        }

        [Fact]
        public void ListAndUnpackRefuseOtherExtensions()
        {
            // Listing accepts more extensions than packing, and both listing and unpacking refuse
            // .gz with an ArgumentException.
            Assert.Contains("zip, 7z, tar, rar, aar, jar", Assert.Throws<ArgumentException>(() => ZipTool.SetupListContents("files.gz", "list.txt")).Message);
            Assert.Throws<ArgumentException>(() => ZipTool.SetupUnpack("files.gz"));
        }
    }
}
