// Stand-in for NiceIO, the path library the build framework uses: only the members this
// library calls, working on the real file system.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
    }

    public class NPath
    {
        readonly string _path;

        public NPath(string path) => _path = path;

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => _path;
        /// <summary>
        /// Equality here compares the path text exactly as given, so "a/b" and "a/./b" are
        /// different paths. NiceIO normalizes a path when it is built, so there the two would be
        /// equal.
        /// </summary>
        public override bool Equals(object obj) => obj is NPath other && other._path == _path;
        public override int GetHashCode() => _path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => Equals(a, b);
        public static bool operator !=(NPath a, NPath b) => !Equals(a, b);

        public string FileName => Path.GetFileName(_path);
        public string Extension => Path.GetExtension(_path).TrimStart('.');
        public FileAttributes Attributes => File.GetAttributes(_path);

        public bool Exists() => File.Exists(_path) || Directory.Exists(_path);
        public bool FileExists() => File.Exists(_path);
        public string ReadAllText() => File.ReadAllText(_path);
        public NPath Combine(string path) => Path.Combine(_path, path);
        public NPath ResolveWithFileSystem() => Path.GetFullPath(_path);

        public string InQuotes() => "\"" + _path + "\"";
        public string InQuotes(SlashMode slashMode) => "\"" + _path.Replace('/', Path.DirectorySeparatorChar) + "\"";
        public string InQuotesResolved() => ResolveWithFileSystem().InQuotes();

        /// <summary>
        /// This path or the nearest folder above it that holds an entry of the given name, else null.
        /// </summary>
        public NPath ParentContaining(string name)
        {
            for (var dir = Path.GetFullPath(_path); dir != null; dir = Path.GetDirectoryName(dir))
                if (new NPath(Path.Combine(dir, name)).Exists())
                    return dir;
            return null;
        }
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path;
        public static IEnumerable<NPath> AsEnumerable(this NPath path) => new[] {path};
        public static string SeparateWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);
        public static string SeparateWithSpace(this IEnumerable<string> values) => values.SeparateWith(" ");
        public static string SeparateWithComma(this IEnumerable<string> values) => values.SeparateWith(", ");
        public static bool Empty<T>(this IEnumerable<T> values) => !values.Any();
    }
}
