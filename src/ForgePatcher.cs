/*
 * Patches one entry of a forge archive in place by appending new bytes at the end of the file and
 * repointing the entry's index fields to them. ApplyPatch picks the bootstrap path or the standard
 * path. Both paths find index fields by byte-pattern search and save the original field bytes and
 * file length to a side restore file before any write. They then write the sizes, append the data
 * and write the offset last. RestoreForge replays that restore file and truncates the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DaldaDor
{
    public static class ForgePatcher
    {
        /// <summary>
        /// Six-byte marker that ends a file-data header; ReadFileDataHeader stops on it and drops
        /// either all of it or only its last two bytes.
        /// </summary>
        private static readonly byte[] HEADER_TERMINATOR = new byte[] { 0, 0, 0, 0, 51, 170 };
        /// <summary>
        /// Leading bytes of patch content that decide how much of the terminator the copied header
        /// keeps; its first two bytes equal the terminator's last two.
        /// </summary>
        private static readonly byte[] DATA_MAGIC = new byte[] { 51, 170, 251, 87 };
        /// <summary>
        /// ASCII "FILEDATA"; in 32-bit archives a candidate index entry is accepted only if its
        /// offset points at these bytes.
        /// </summary>
        private static readonly byte[] FILEDATA_MAGIC = Encoding.ASCII.GetBytes("FILEDATA");

        /// <summary>
        /// Checks its inputs, then sends file ID 2048 to the bootstrap updater when isAc3OrNewer is
        /// false and everything else to the standard updater. Both write the archive in place and
        /// throw when a field cannot be found.
        /// </summary>
        public static void ApplyPatch(string forgePath, byte[] patchData, ulong fileId, bool isAc3OrNewer)
        {
            if (!File.Exists(forgePath)) throw new FileNotFoundException($"Forge dosyası bulunamadı: {forgePath}");
            if (patchData == null || patchData.Length == 0) throw new Exception("Hata: Err1");

            // Both updaters share this side file, and RestoreForge reads it back.
            string restorePath = forgePath + ".restore";

            // --- GAME BOOTSTRAP ÖZEL DURUMU (AC1 ve AC2) ---
            if (fileId == 2048 && !isAc3OrNewer)
            {
                ApplyBootstrapPatch(forgePath, patchData, restorePath);
                return;
            }

            // --- STANDART PATCH (Genel AC1, AC2, AC3+) ---
            ApplyStandardPatch(forgePath, patchData, fileId, isAc3OrNewer, restorePath);
        }

        // ========================================================
        // 1. GAME BOOTSTRAP GÜncELLEYİCİ (AC1 ve AC2)
        // ========================================================
        private static void ApplyBootstrapPatch(string forgePath, byte[] newFileContent, string restorePath)
        {
            int newSize = newFileContent.Length;

            // The stream is opened for reading and writing together, so the searches, the reads
            // and the in-place writes all share one position.
            using (var fs = new FileStream(forgePath, FileMode.Open, FileAccess.ReadWrite))
            using (var reader = new BinaryReader(fs))
            using (var writer = new BinaryWriter(fs))
            {
                long originalLength = fs.Length;

                // This is the first plain occurrence of the name; the int 44 bytes before it is
                // one of the two stored sizes.
                long stringPos = FindString(fs, "Game Bootstrap");
                if (stringPos == -1) throw new Exception("Hata: Err2");

                long sizeFieldPos = stringPos - 44;
                fs.Position = sizeFieldPos;
                int originalSize = reader.ReadInt32();

                // Header copies begin with FILEDATA followed by the name, so this match position
                // is the header's own offset as the index stores it.
                long fileDataStringPos = FindString(fs, "FILEDATAGame Bootstrap");
                if (fileDataStringPos == -1) throw new Exception("Hata: Err3");
                int oldOffset = (int)fileDataStringPos;

                // Sadece ID (2048) doğrulamasıyla offset işaretçisini bul
                long offsetRefPos = FindValidatedOffsetPointer(fs, oldOffset, 2048);
                // After an earlier patch the pointer names the header copy appended later on.
                while (offsetRefPos == -1 && (fileDataStringPos = FindPatternFrom(fs, Encoding.ASCII.GetBytes("FILEDATAGame Bootstrap"), fileDataStringPos + 1)) != -1)
                {
                    oldOffset = (int)fileDataStringPos;
                    offsetRefPos = FindValidatedOffsetPointer(fs, oldOffset, 2048);
                }
                if (offsetRefPos == -1) throw new Exception("Hata: Err4");

                // A pointer record holds the offset at +0, the ID at +8 and a length at +12.
                long lengthRefPos = offsetRefPos + 12;
                fs.Position = lengthRefPos;
                int originalRefLength = reader.ReadInt32();

                // The gap between the two stored sizes is kept when writing the new values. For
                // example, sizes 100 and 120 with new content of 50 give newSizeFieldValue 70,
                // newRefLength 50 and oldHeaderSize 100.
                int sizeDiff = Math.Abs(originalRefLength - originalSize);
                int newSizeFieldValue, newRefLength, oldHeaderSize;

                // The smaller stored size is treated as the value inside the copied header and
                // becomes the new content length, while the larger keeps its lead over it.
                if (originalRefLength <= originalSize)
                {
                    newSizeFieldValue = newSize + sizeDiff;
                    newRefLength = newSize;
                    oldHeaderSize = originalRefLength;
                }
                else
                {
                    newSizeFieldValue = newSize;
                    newRefLength = newSize + sizeDiff;
                    oldHeaderSize = originalSize;
                }

                // The searches moved the stream, so the position goes back to the header start
                // before it is copied.
                fs.Position = oldOffset;
                bool hasDataMagic = StartsWith(newFileContent, DATA_MAGIC);
                // When the new content starts with DATA_MAGIC, the header keeps the terminator's
                // four zero bytes and drops the two bytes the content already begins with;
                // otherwise the whole terminator is dropped.
                byte[] fileHeader = ReadFileDataHeader(reader, HEADER_TERMINATOR, hasDataMagic);

                // Only the first four-byte match of the old size inside the header changes; with
                // no match the header is copied unchanged.
                ReplaceBytesInMemory(fileHeader, BitConverter.GetBytes(oldHeaderSize), BitConverter.GetBytes(newSize));

                var originals = new Dictionary<long, byte[]>
                {
                    { lengthRefPos, BitConverter.GetBytes(originalRefLength) },
                    { sizeFieldPos, BitConverter.GetBytes(originalSize) },
                    { offsetRefPos, BitConverter.GetBytes(oldOffset) }
                };
                // The restore point is written before any byte of the archive changes. If a
                // restore file already exists, it still holds the values from before the first
                // patch.
                SaveRestorePoint(restorePath, originalLength, originals);

                fs.Position = sizeFieldPos;
                writer.Write(newSizeFieldValue);

                fs.Position = lengthRefPos;
                writer.Write(newRefLength);

                // Data is appended at the current end, so the old header and content stay where
                // they were and the archive only grows.
                long endOfFile = fs.Length;
                fs.Position = endOfFile;
                writer.Write(fileHeader);
                writer.Write(newFileContent);

                // The offset is written last, so the pointer moves only after the appended header
                // and content have been written.
                fs.Position = offsetRefPos;
                writer.Write((int)endOfFile);
            }
        }

        // ========================================================
        // 2. STANDART GÜNCELLEYİCİ (32-bit ve 64-bit)
        // ========================================================
        private static void ApplyStandardPatch(string forgePath, byte[] newFileContent, ulong targetId, bool use64Bit, string restorePath)
        {
            // IDs are 8 bytes wide in 64-bit mode and 4 otherwise, and the size field follows the
            // ID directly.
            int idSize = use64Bit ? 8 : 4;
            // The offset field starts 8 bytes before the ID. For an ID at 1000, the offset is read
            // at 992 and the size at 1004 in 32-bit mode or 1008 in 64-bit mode.
            int offsetDiff = -8;
            int newSize = newFileContent.Length;

            using (var fs = new FileStream(forgePath, FileMode.Open, FileAccess.ReadWrite))
            using (var reader = new BinaryReader(fs))
            using (var writer = new BinaryWriter(fs))
            {
                long originalFileLength = fs.Length;

                // The search pattern is the ID in the machine's byte order, which BitConverter
                // uses throughout this class.
                byte[] searchId = use64Bit
                    ? BitConverter.GetBytes(targetId)            // 64-bit: direkt ulong ID (8 bayt)
                    : BitConverter.GetBytes((uint)targetId);     // 32-bit: 4 bayt ID

                long idPosition = FindValidatedIdPosition(fs, reader, searchId, use64Bit, offsetDiff, idSize);
                if (idPosition == -1) throw new Exception("Hata: Err5");

                long sizePosition = idPosition + idSize;
                fs.Position = sizePosition;
                int oldFileSize = reader.ReadInt32();

                long offsetPosition = idPosition + offsetDiff;
                fs.Position = offsetPosition;
                long oldFileOffset = use64Bit ? reader.ReadInt64() : reader.ReadInt32();

                // Any other place in the archive holding the same four-byte size more than 4 bytes
                // from the first copy is also treated as a size field and updated; the result is
                // -1 when there is none.
                long secondSizePos = FindSecondOccurrenceInt(fs, oldFileSize, sizePosition);

                byte[] fileHeader = null;

                // Only 32-bit archives get the old header copied in front of the new content;
                // 64-bit patches append the content alone.
                if (!use64Bit)
                {
                    fs.Position = oldFileOffset;
                    bool hasDataMagic = StartsWith(newFileContent, DATA_MAGIC);
                    fileHeader = ReadFileDataHeader(reader, HEADER_TERMINATOR, hasDataMagic);
                    ReplaceBytesInMemory(fileHeader, BitConverter.GetBytes(oldFileSize), BitConverter.GetBytes(newSize));
                }

                // Yedekleme noktası
                var originals = new Dictionary<long, byte[]>
                {
                    { sizePosition, BitConverter.GetBytes(oldFileSize) },
                    { offsetPosition, use64Bit ? BitConverter.GetBytes(oldFileOffset) : BitConverter.GetBytes((int)oldFileOffset) }
                };
                // The second size position is recorded only when it exists, so a restore never
                // writes to position -1.
                if (secondSizePos != -1) originals[secondSizePos] = BitConverter.GetBytes(oldFileSize);
                SaveRestorePoint(restorePath, originalFileLength, originals);

                // Yazma işlemleri
                fs.Position = sizePosition;
                writer.Write(newSize);

                if (secondSizePos != -1)
                {
                    fs.Position = secondSizePos;
                    writer.Write(newSize);
                }

                long endOfFile = fs.Length;
                fs.Position = endOfFile;

                if (!use64Bit && fileHeader != null)
                {
                    writer.Write(fileHeader);
                }

                writer.Write(newFileContent);

                fs.Position = offsetPosition;
                // The offset field keeps its width: 8 bytes in 64-bit mode and 4 bytes otherwise.
                if (use64Bit) writer.Write(endOfFile);
                else writer.Write((int)endOfFile);
            }
        }

        // ========================================================
        // RESTORE FORGE
        // ========================================================
        public static bool RestoreForge(string forgePath)
        {
            string restorePath = forgePath + ".restore";
            if (!File.Exists(restorePath)) return false;

            using (var restoreFs = new FileStream(restorePath, FileMode.Open, FileAccess.Read))
            using (var restoreReader = new BinaryReader(restoreFs))
            using (var fs = new FileStream(forgePath, FileMode.Open, FileAccess.ReadWrite))
            using (var writer = new BinaryWriter(fs))
            {
                // The restore file layout is the original length (Int64), an entry count (Int32),
                // then per entry a position (Int64), a byte count (Int32) and the bytes.
                long originalLength = restoreReader.ReadInt64();
                int originalsCount = restoreReader.ReadInt32();

                for (int i = 0; i < originalsCount; i++)
                {
                    long pos = restoreReader.ReadInt64();
                    int len = restoreReader.ReadInt32();
                    byte[] originalBytes = restoreReader.ReadBytes(len);

                    fs.Position = pos;
                    writer.Write(originalBytes);
                }

                // Truncating drops everything the patches appended, so only the changed index
                // fields need their bytes written back.
                fs.SetLength(originalLength);
            }
            // The file is deleted so that the next patch records a fresh restore point from the
            // restored archive.
            File.Delete(restorePath);
            return true;
        }

        // YARDIMCI METOTLAR
        private static void SaveRestorePoint(string restorePath, long originalLength, Dictionary<long, byte[]> originalBytes)
        {
            // An existing restore point keeps its length and the oldest original values; positions
            // it does not hold yet, such as another entry's index fields, are added to it.
            if (File.Exists(restorePath))
            {
                using (var restoreReader = new BinaryReader(File.OpenRead(restorePath)))
                {
                    originalLength = restoreReader.ReadInt64();
                    var originalsCount = restoreReader.ReadInt32();
                    for (var i = 0; i < originalsCount; i++)
                    {
                        var pos = restoreReader.ReadInt64();
                        // Stored bytes overwrite new values at the same position, so a field
                        // patched twice still restores to its first value.
                        originalBytes[pos] = restoreReader.ReadBytes(restoreReader.ReadInt32());
                    }
                }
            }

            // The whole restore file is rewritten with the layout that RestoreForge reads.
            using (var restoreFs = new FileStream(restorePath, FileMode.Create, FileAccess.Write))
            using (var restoreWriter = new BinaryWriter(restoreFs))
            {
                restoreWriter.Write(originalLength);
                restoreWriter.Write(originalBytes.Count);
                foreach (var kvp in originalBytes)
                {
                    restoreWriter.Write(kvp.Key);
                    restoreWriter.Write(kvp.Value.Length);
                    restoreWriter.Write(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Copies bytes from the current position until the terminator has been read or the stream
        /// ends. With no terminator found, every byte read is returned.
        /// </summary>
        private static byte[] ReadFileDataHeader(BinaryReader reader, byte[] terminator, bool keepFourZeroBytes)
        {
            var values = new List<byte>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte b = reader.ReadByte();
                values.Add(b);

                if (values.Count >= terminator.Length)
                {
                    bool match = true;
                    for (int j = 0; j < terminator.Length; j++)
                    {
                        if (values[values.Count - terminator.Length + j] != terminator[j]) { match = false; break; }
                    }
                    if (match)
                    {
                        // For a header of 20 bytes plus the 6-byte terminator, the result has 20
                        // bytes, or 24 when the four zero bytes are kept.
                        int removeCount = keepFourZeroBytes ? 2 : terminator.Length;
                        values.RemoveRange(values.Count - removeCount, removeCount);
                        break;
                    }
                }
            }
            return values.ToArray();
        }

        /// <summary>
        /// Looks for the target offset as an Int32 anywhere in the archive and accepts only a match
        /// whose Int32 8 bytes later equals the expected ID. Otherwise it moves on one byte and
        /// returns -1 after the last match.
        /// </summary>
        private static long FindValidatedOffsetPointer(FileStream fs, int targetOffset, int expectedId)
        {
            byte[] offsetPattern = BitConverter.GetBytes(targetOffset);
            long searchPos = 0;

            while (searchPos < fs.Length)
            {
                long foundPos = FindPatternFrom(fs, offsetPattern, searchPos);
                if (foundPos == -1) return -1;

                if (foundPos + 12 <= fs.Length)
                {
                    fs.Position = foundPos + 8;
                    byte[] idBytes = new byte[4];
                    fs.Read(idBytes, 0, 4);
                    if (BitConverter.ToInt32(idBytes, 0) == expectedId)
                        return foundPos;
                }
                searchPos = foundPos + 1;
            }
            return -1;
        }

        private static long FindValidatedIdPosition(FileStream fs, BinaryReader reader, byte[] idPattern, bool use64Bit, int offsetDiff, int sizeDiff)
        {
            long searchPos = 0;

            while (searchPos < fs.Length)
            {
                long foundPos = FindPatternFrom(fs, idPattern, searchPos);
                if (foundPos == -1) return -1;

                // The candidate must leave room for the offset field before it and for the size
                // field after it.
                if (foundPos + offsetDiff >= 0 && foundPos + sizeDiff + 4 <= fs.Length)
                {
                    fs.Position = foundPos + offsetDiff;
                    long relOffset = use64Bit ? reader.ReadInt64() : reader.ReadInt32();

                    fs.Position = foundPos + sizeDiff;
                    int relSize = reader.ReadInt32();

                    // A candidate counts only if its offset and size are positive and the range
                    // they describe lies inside the archive.
                    if (relOffset > 0 && relSize > 0 && relOffset + relSize <= fs.Length)
                    {
                        if (!use64Bit)
                        {
                            fs.Position = relOffset;
                            byte[] headerCheck = reader.ReadBytes(FILEDATA_MAGIC.Length);
                            if (StartsWith(headerCheck, FILEDATA_MAGIC))
                                return foundPos;
                        }
                        else
                        {
                            // 64-bit formatlarda offset ve size değerlerinin tutarlılığı zaten patternde yeterlidir.
                            return foundPos;
                        }
                    }
                }
                searchPos = foundPos + 1;
            }
            return -1;
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data == null || data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// The search starts at byte 0, so this returns the first occurrence.
        /// </summary>
        private static long FindString(FileStream fs, string searchString) => FindPatternFrom(fs, Encoding.ASCII.GetBytes(searchString), 0);

        /// <summary>
        /// Scans in 64 KB blocks and returns the absolute position of the first match. After each
        /// full block it steps back pattern length minus one bytes so that matches crossing a block
        /// edge are found. With a 4-byte pattern and 65536 bytes read, it rereads the last 3 bytes
        /// and currentPos advances by 65533. The stream position is left wherever the scan stopped.
        /// </summary>
        private static long FindPatternFrom(FileStream fs, byte[] pattern, long startPos)
        {
            fs.Position = startPos;
            byte[] buffer = new byte[65536];
            int bytesRead;
            long currentPos = startPos;

            while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i <= bytesRead - pattern.Length; i++)
                {
                    bool found = true;
                    for (int j = 0; j < pattern.Length; j++)
                    {
                        if (buffer[i + j] != pattern[j]) { found = false; break; }
                    }
                    if (found) return currentPos + i;
                }
                if (bytesRead >= pattern.Length)
                {
                    long back = pattern.Length - 1;
                    fs.Position = fs.Position - back;
                    currentPos += (bytesRead - back);
                }
                else currentPos += bytesRead;
            }
            return -1;
        }

        /// <summary>
        /// Scans from the start of the archive, so the result can lie before skipPos; only matches
        /// within 4 bytes of skipPos are skipped.
        /// </summary>
        private static long FindSecondOccurrenceInt(FileStream fs, int valueToFind, long skipPos)
        {
            byte[] pattern = BitConverter.GetBytes(valueToFind);
            long searchPos = 0;
            while (searchPos < fs.Length)
            {
                long foundPos = FindPatternFrom(fs, pattern, searchPos);
                if (foundPos == -1) return -1;
                if (Math.Abs(foundPos - skipPos) > 4) return foundPos;
                searchPos = foundPos + 1;
            }
            return -1;
        }

        /// <summary>
        /// Overwrites only the first match in place and returns whether a match was found.
        /// </summary>
        private static bool ReplaceBytesInMemory(byte[] source, byte[] search, byte[] replace)
        {
            for (int i = 0; i <= source.Length - search.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < search.Length; j++)
                {
                    if (source[i + j] != search[j]) { match = false; break; }
                }
                if (match)
                {
                    for (int j = 0; j < replace.Length; j++) source[i + j] = replace[j];
                    return true;
                }
            }
            return false;
        }
    }
}
