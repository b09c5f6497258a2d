using System;

namespace PELDEBEX.ServerCluster.CustomException
{
    /// <summary>Tells the caller that the query result was written to a zip file.</summary>
    public class LargeQueryException : Exception
    {
        private readonly string m_zipFile;

        public LargeQueryException(string zipFile)
            : base("Large query result in file: " + zipFile)
        {
            m_zipFile = zipFile;
        }

        /// <summary>The zip file that holds the result.</summary>
        public string ZipFile
        {
            get { return m_zipFile; }
        }
    }
}
