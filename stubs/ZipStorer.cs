// Stand-in for the ZipStorer library, which no package registry here serves: only the members that
// MainWindow calls, handing the work on to the framework's System.IO.Compression (ZipArchive).
namespace Updater.Compression
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    internal class ZipStorer : IDisposable
    {
        private readonly ZipArchive _archive;

        private ZipStorer(ZipArchive archive)
        {
            _archive = archive;
        }

        public static ZipStorer Open(string fileName, FileAccess access)
        {
            var mode = access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update;
            return new ZipStorer(new ZipArchive(File.Open(fileName, FileMode.Open, access), mode));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            var entries = new List<ZipFileEntry>();
            foreach (var entry in _archive.Entries)
            {
                entries.Add(new ZipFileEntry(entry));
            }

            return entries;
        }

        /// <summary>
        /// This stub's ExtractFile returns nothing, unlike ZipStorer, whose ExtractFile returns a
        /// bool for success; here a failure surfaces as an exception from ExtractToFile.
        /// </summary>
        public void ExtractFile(ZipFileEntry entry, string fileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            entry.Entry.ExtractToFile(fileName, true);
        }

        public void Dispose()
        {
            _archive.Dispose();
        }

        internal class ZipFileEntry
        {
            internal ZipFileEntry(ZipArchiveEntry entry)
            {
                Entry = entry;
            }

            internal ZipArchiveEntry Entry { get; }

            public string FileNameInZip => Entry.FullName;
        }
    }
}
