using System.Collections.Generic;
using System.IO.Compression;

namespace PELDEBEX.Utils.Zip
{
    /// <summary>Writes and extracts zip files.</summary>
    public class ZipService
    {
        /// <summary>Writes each file into a new zip file under its entry name.</summary>
        public void ArchiveFiles(IList<ZipEntry> entries, string zipFile)
        {
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    archive.CreateEntryFromFile(entry.File, entry.EntryName);
                }
            }
        }

        /// <summary>Extracts every entry of the zip file into the directory.</summary>
        public void ExtractToDirectory(string zipFile, string directory)
        {
            ZipFile.ExtractToDirectory(zipFile, directory);
        }
    }
}
