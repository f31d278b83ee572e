/*
 * Exercises ForgePatcher against small archives built byte by byte in a per-test temp directory.
 * The tests cover 32-bit and 64-bit entry layouts, the bootstrap entry, restore points, content
 * with and without the data magic, and error cases. Expected files are built by appending the new
 * header and content to the original bytes, then overwriting the entry's offset and size fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DaldaDor.Tests
{
    public class ForgePatcherTests : IDisposable
    {
        private const uint Id32 = 0x0BADF00D;
        private static readonly byte[] Magic = new byte[] { 0x33, 0xAA, 0xFB, 0x57 };
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// 32-bit entry at 16 (offset 64, id, size 20), a second size copy at 40 and at 64 a
        /// FILEDATA header holding the size, then the terminator and the data magic.
        /// </summary>
        private static byte[] Archive32()
        {
            var archive = new byte[96];
            Put(archive, 16, 64);
            Put(archive, 24, unchecked((int)Id32));
            Put(archive, 28, 20);
            Put(archive, 40, 20);
            Encoding.ASCII.GetBytes("FILEDATA").CopyTo(archive, 64);
            Put(archive, 72, 20);
            Magic.CopyTo(archive, 80);
            return archive;
        }

        private static void Put(byte[] archive, int position, int value) => BitConverter.GetBytes(value).CopyTo(archive, position);

        private string Write(byte[] archive)
        {
            var path = Path.Combine(dir, "test.forge");
            File.WriteAllBytes(path, archive);
            return path;
        }

        [Fact]
        public void ApplyPatch32BitAppendsCopiedHeaderAndContent()
        {
            var original = Archive32();
            var path = Write(original);
            var content = Magic.Concat(new byte[] { 1, 2, 3 }).ToArray();

            ForgePatcher.ApplyPatch(path, content, Id32, false);

            // The content starts with the magic, so the copied header keeps the four zero
            // terminator bytes after the new size 7. The old header at 64 still says 20.
            var expected = original.Concat(Encoding.ASCII.GetBytes("FILEDATA")).Concat(new byte[] { 7, 0, 0, 0, 0, 0, 0, 0 }).Concat(content).ToArray();
            // The offset now points at the old end of the file, 96, and both size copies hold 7.
            Put(expected, 16, original.Length);
            Put(expected, 28, content.Length);
            Put(expected, 40, content.Length);
            Assert.Equal(expected, File.ReadAllBytes(path));
        }

        [Fact]
        public void ApplyPatch64BitAppendsRawContentForEntryAcrossBufferEdge()
        {
            const ulong id = 0x1122334455667788;
            // The entry straddles byte 65536: an 8-byte offset 100 at 65524, an 8-byte id at 65532
            // and a 4-byte size 16 at 65540, describing the 0x22 block.
            var original = new byte[65600];
            Array.Fill(original, (byte)0x22, 100, 16);
            BitConverter.GetBytes(100L).CopyTo(original, 65524);
            BitConverter.GetBytes(id).CopyTo(original, 65532);
            Put(original, 65540, 16);
            var path = Write(original);
            var content = new byte[] { 7, 8, 9 };

            ForgePatcher.ApplyPatch(path, content, id, true);

            // With the 64-bit flag, only the raw content is appended, with no header.
            var expected = original.Concat(content).ToArray();
            BitConverter.GetBytes((long)original.Length).CopyTo(expected, 65524);
            Put(expected, 65540, content.Length);
            Assert.Equal(expected, File.ReadAllBytes(path));
        }

        [Fact]
        public void ApplyPatchBootstrapKeepsGapBetweenSizes()
        {
            var original = new byte[224];
            // The value at 16, 120, exceeds the entry size 100 by 20. The patch keeps that gap, so
            // with 50 bytes it becomes 70.
            Put(original, 16, 120);
            Encoding.ASCII.GetBytes("Game Bootstrap").CopyTo(original, 60);
            Put(original, 80, 160);
            Put(original, 88, 2048);
            Put(original, 92, 100);
            Encoding.ASCII.GetBytes("FILEDATAGame Bootstrap").CopyTo(original, 160);
            Put(original, 182, 100);
            Magic.CopyTo(original, 190);
            var path = Write(original);
            var content = Enumerable.Repeat((byte)0x44, 50).ToArray();

            ForgePatcher.ApplyPatch(path, content, 2048, false);

            // The header copied from 160 carries the name after FILEDATA. The content lacks the
            // magic, so nothing follows the size 50.
            var expected = original.Concat(Encoding.ASCII.GetBytes("FILEDATAGame Bootstrap")).Concat(new byte[] { 50, 0, 0, 0 }).Concat(content).ToArray();
            Put(expected, 16, 70);
            Put(expected, 80, original.Length);
            Put(expected, 92, 50);
            Assert.Equal(expected, File.ReadAllBytes(path));

            // A second patch must find the entry at its new offset and move it to the end again,
            // here 300.
            ForgePatcher.ApplyPatch(path, content, 2048, false);
            Assert.Equal(expected.Length, BitConverter.ToInt32(File.ReadAllBytes(path), 80));
        }

        [Fact]
        public void RestoreForgeGivesBackOriginalAfterOneOrMorePatches()
        {
            const uint id2 = 0x0DEFACED;
            var original = Archive32();
            // Adds a second entry for id2 at 0, pointing at the same offset 64 with size 24.
            Put(original, 0, 64);
            Put(original, 8, unchecked((int)id2));
            Put(original, 12, 24);
            var path = Write(original);
            // RestoreForge returns false when no restore point exists yet.
            Assert.False(ForgePatcher.RestoreForge(path));

            ForgePatcher.ApplyPatch(path, Magic, Id32, false);
            Assert.True(ForgePatcher.RestoreForge(path));
            Assert.Equal(original, File.ReadAllBytes(path));

            ForgePatcher.ApplyPatch(path, Magic, Id32, false);
            ForgePatcher.ApplyPatch(path, Magic.Concat(new byte[] { 1, 2 }).ToArray(), Id32, false);
            ForgePatcher.ApplyPatch(path, Magic, id2, false);
            // Even after three patches on two ids, restoring gives the bytes from before the first
            // patch, not the last one.
            Assert.True(ForgePatcher.RestoreForge(path));
            Assert.Equal(original, File.ReadAllBytes(path));
            // A successful restore removes the restore file.
            Assert.False(File.Exists(path + ".restore"));
        }

        [Fact]
        public void ApplyPatchWithoutDataMagicDropsWholeTerminator()
        {
            var original = Archive32();
            var path = Write(original);

            // Content without the magic gets FILEDATA and its size 3 but none of the zero
            // terminator bytes.
            ForgePatcher.ApplyPatch(path, new byte[] { 1, 2, 3 }, Id32, false);

            var expected = Encoding.ASCII.GetBytes("FILEDATA").Concat(new byte[] { 3, 0, 0, 0, 1, 2, 3 });
            Assert.Equal(expected, File.ReadAllBytes(path).Skip(original.Length));
        }

        [Fact]
        public void ApplyPatchPassesOverIdWhoseOffsetIsNotFileData()
        {
            var original = Archive32();
            // This entry names Id32, but its offset 40 holds the size copy rather than FILEDATA.
            // ApplyPatch passes over it and patches the entry at 16.
            Put(original, 0, 40);
            Put(original, 8, unchecked((int)Id32));
            Put(original, 12, 5);
            var path = Write(original);

            ForgePatcher.ApplyPatch(path, Magic, Id32, false);

            var patched = File.ReadAllBytes(path);
            Assert.Equal(original.Take(16), patched.Take(16));
            Assert.Equal(original.Length, BitConverter.ToInt32(patched, 16));
        }

        [Fact]
        public void ApplyPatchErrorsLeaveArchiveUnchanged()
        {
            var original = Archive32();
            var path = Write(original);

            // A missing archive throws FileNotFoundException without creating the file.
            Assert.Throws<FileNotFoundException>(() => ForgePatcher.ApplyPatch(path + ".missing", Magic, Id32, false));
            Assert.False(File.Exists(path + ".missing"));
            // Empty content, an id not found (999) and id 2048 on an archive without the bootstrap
            // text each fail with their own message.
            Assert.Equal("Hata: Err1", Assert.Throws<Exception>(() => ForgePatcher.ApplyPatch(path, new byte[0], Id32, false)).Message);
            Assert.Equal("Hata: Err5", Assert.Throws<Exception>(() => ForgePatcher.ApplyPatch(path, Magic, 999, false)).Message);
            Assert.Equal("Hata: Err2", Assert.Throws<Exception>(() => ForgePatcher.ApplyPatch(path, Magic, 2048, false)).Message);
            // None of these failures changes the archive or leaves a restore file.
            Assert.Equal(original, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".restore"));
        }
    }
}
