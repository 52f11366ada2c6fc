/*
 * Stores the absolute form of the given path, resolved against the current directory at
 * construction.
 */
using System.IO;

namespace MSAmanda.Core
{
    public class FastaFile
    {
        public FastaFile(string path)
        {
            FullPath = Path.GetFullPath(path);
        }

        public string FullPath
        {
            get;
        }
    }
}
