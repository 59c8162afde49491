// Stand-in for Stevedore, the build framework's download of 7-Zip: here the 7-Zip that Debian's
// p7zip-full installs.
using NiceIO;

namespace Stevedore
{
    public static class SevenZipExecutable
    {
        public static NPath Path => "/usr/bin/7z";
    }
}
