/*
 * Builds a zip archive from a whole directory or from one file, deleting any file already at the
 * archive path so the new archive replaces it.
 */
using System.IO;
using System.IO.Compression;

namespace Rocks.Helpers
{
    internal class Compression
    {
        public static void CompressDirectory(string directoryPath, string compressedFile)
        {
            //Archivio già esistente, elimina il file
            if (File.Exists(compressedFile))
            {
                File.Delete(compressedFile);
            }

            // The old archive must be gone first, because CreateFromDirectory refuses to write
            // over an existing file.
            ZipFile.CreateFromDirectory(directoryPath, compressedFile);
        }

        public static void CompressFile(string filePath, string compressedFile)
        {
            //Archivio già esistente, elimina il file
            if (File.Exists(compressedFile))
            {
                File.Delete(compressedFile);
            }

            //Compressione
            using (FileStream fs = new FileStream(compressedFile, FileMode.Create))
            {
                using (ZipArchive arch = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // The entry uses the bare file name, so C:\data\a.txt is stored as a.txt with
                    // no folders.
                    arch.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                }
            }
        }
    }
}
