/*
 * Tests whether a directory is writable by creating a uniquely named temporary file in it, writing
 * fixed bytes to it and deleting it.
 */
namespace Updater.Extensions
{
    using System;
    using System.IO;

    internal static class FileEx
    {
        public static bool CheckWriteAccess(string dirPath)
        {
            try
            {
                // A new GUID per call keeps the probe from colliding with an existing file.
                var newFilePath = Path.Combine(dirPath, Guid.NewGuid() + ".tmp");

                using (var newFile = File.Create(newFilePath))
                {
                    var byteArray = new byte[] { 72, 97, 115, 32, 112, 101, 114, 109, 105, 115, 115, 105, 111, 110 };

                    newFile.Write(byteArray, 0, byteArray.Length);
                }

                File.Delete(newFilePath);
            }
            catch
            {
                // Any failure in building the path, creating, writing or deleting reports no
                // access.
                return false;
            }

            return true;
        }
    }
}
