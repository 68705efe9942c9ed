using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class UnZipHelper
    {
        // Extracts the 7z archive, when there is one, into the folder that holds it.
        public static bool Extract7ZipIfExists(string archivePath)
        {
            if (!File.Exists(archivePath))
                return false;

            using (var archive = SevenZipArchive.Open(archivePath))
            {
                archive.WriteToDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath)),
                    new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
            return true;
        }
    }
}
