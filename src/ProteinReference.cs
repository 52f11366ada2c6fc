namespace MSAmanda.Core
{
    public class ProteinReference
    {
        /// <summary>
        /// The first word of the protein's FASTA header.
        /// </summary>
        public string Accession
        {
            get;
            set;
        }

        public bool IsDecoy
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }
    }
}
