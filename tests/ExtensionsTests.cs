/*
 * Checks two helpers from Updater.Extensions. FileEx.CheckWriteAccess must report true for a fresh
 * temp folder without leaving .tmp files behind, and false once the folder is deleted.
 * FirstOrDefaultEnumerable must return the first match, or null when nothing matches or the source
 * is null.
 */
using System.IO;
using Updater.Extensions;
using Xunit;

namespace Updater.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void CheckWriteAccessTellsWritableFromMissingFolders()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

            Assert.True(FileEx.CheckWriteAccess(folder));
            Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
            Directory.Delete(folder);
            Assert.False(FileEx.CheckWriteAccess(folder));
        }

        [Fact]
        public void FirstOrDefaultEnumerableFindsThePlayer()
        {
            var files = new[] { "/p/Updater.exe", "/p/MyPlayer.EXE", "/p/player.exe.config", "/p/player.exe" };

            // Ignoring case lets MyPlayer.EXE match before player.exe, while player.exe.config
            // fails EndsWith.
            Assert.Equal("/p/MyPlayer.EXE", files.FirstOrDefaultEnumerable(x => x.EndsWith("player.exe", System.StringComparison.InvariantCultureIgnoreCase)));
            Assert.Null(files.FirstOrDefaultEnumerable(x => x.EndsWith(".dll")));
            Assert.Null(((string[]) null).FirstOrDefaultEnumerable(x => true));
        }
    }
}
