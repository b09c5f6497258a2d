namespace PELDEBEX.Utils.Zip
{
    /// <summary>A file and the name of its entry in a zip file.</summary>
    public class ZipEntry
    {
        private readonly string m_file;

        private readonly string m_entryName;

        public ZipEntry(string file, string entryName)
        {
            m_file = file;
            m_entryName = entryName;
        }

        public string File
        {
            get { return m_file; }
        }

        public string EntryName
        {
            get { return m_entryName; }
        }
    }
}
