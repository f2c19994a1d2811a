// A stand-in for the game-data library that Program.cs was written against: it knows only the
// folder the .mul files are read from.
using System.IO;

namespace Ultima
{
    public static class Files
    {
        private static string _MulPath = "";

        public static void SetMulPath(string path)
        {
            _MulPath = path;
        }

        /// <summary>
        /// Returns the bytes of the named file in the current folder, or an empty array when it
        /// is absent, so a missing file reads as empty.
        /// </summary>
        internal static byte[] Read(string name)
        {
            string path = Path.Combine(_MulPath, name);
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }
    }

    public static class Art
    {
        /// <summary>
        /// Nothing in the patcher reads art, so there is nothing to load.
        /// </summary>
        public static void Reload()
        {
        }
    }
}
