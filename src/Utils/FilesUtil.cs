/*
 * Reads and writes byte ranges of a file at a given offset, returning false instead of throwing
 * when the stream work fails. It also turns byte counts into short size strings. Each read or
 * write opens and disposes its own stream, so calls share no state beyond the static unit table.
 */
using System;
using System.IO;

namespace DianaRestClient.Utils
{
    class FilesUtil
    {
        private static readonly string[] Units = { "б", "Кб", "Мб", "Гб", "Тб", "Пб", "EB", "ZB", "YB" };

        /// <summary>
        /// Reads at most maxBufferSize bytes starting at readPosition; for a 100-byte file,
        /// position 90 and maximum 64 give a 10-byte buffer. A position at or past the end returns
        /// false.
        /// </summary>
        public static bool ReadFileBuffer(string fileName, long readPosition, long maxBufferSize, out byte[] buffer)
        {
            buffer = null;
            FileStream fs = null;
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists)
                return false;

            try
            {
                fs = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length <= readPosition)
                    return false;

                fs.Position = readPosition;
                var toRead = Math.Min(maxBufferSize, fs.Length - fs.Position);
                buffer = new byte[toRead];
                if (fs.Read(buffer, 0, (int)toRead) != toRead)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                fs?.Dispose();
            }

            return true;
        }

        public static bool WriteFileBuffer(string fileName, long writePosition, byte[] buffer)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.OpenOrCreate);
                // Writing may start exactly at the current end, which appends, but not past it, so
                // no gap is left in the file.
                if (fs.Length < writePosition)
                    return false;

                fs.Position = writePosition;
                fs.Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                fs?.Dispose();
            }

            return true;
        }

        public static long GetFileSize(string fileName)
        {
            var fi = new FileInfo(fileName);
            if (fi.Exists)
                return fi.Length;

            return 0;
        }

        public static string GetReadableFileSize(long size)
        {
            var unitIndex = 0;
            double readableSize = size;
            // Divides by 1024 until the value is under 1024 or the last unit is reached; 1536
            // gives 1.5 with index 1.
            while (readableSize >= 1024 && unitIndex < Units.Length - 1)
            {
                readableSize /= 1024;
                ++unitIndex;
            }

            var unit = Units[unitIndex];

            return string.Format("{0:0.#} {1}", readableSize, unit);
        }
    }
}
