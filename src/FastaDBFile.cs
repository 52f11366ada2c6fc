namespace MSAmanda.Core
{
    /// <summary>
    /// A target FASTA file and the caller's FASTA file of its decoy proteins.
    /// </summary>
    public class FastaDBFile
    {
        public FastaDBFile(string targetPath, string decoyPath)
        {
            FastaTarget = new FastaFile(targetPath);
            FastaDecoy = new FastaFile(decoyPath);
        }

        public FastaFile FastaTarget
        {
            get;
        }

        public FastaFile FastaDecoy
        {
            get;
        }
    }
}
