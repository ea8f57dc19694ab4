using MetroPlayOutServer.Properties;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MetroPlayOutServer.Tools
{
    internal static class CheckSum
    {
        /// <summary>
        /// True when the hex SHA-256 of the file's bytes equals checksum, ignoring case.
        /// </summary>
        public static bool CheckSHA256Hash(string fileName, string fileId, string checksum)
        {
            using (var stream = File.OpenRead(fileName))
            {
                var hash = ToHex(stream);
                Logger.Debug($"SHA-256 of {fileName} (file_id {fileId}): {hash}, expected {checksum}");
                return string.Equals(hash, checksum, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when checksum is the hex SHA-256 of the UTF-8 text "&lt;id&gt;&lt;text&gt;", ignoring case.
        /// </summary>
        public static bool CheckAlarmHash(int id, string text, string checksum)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes($"{id}{text}")))
            {
                return string.Equals(ToHex(stream), checksum, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string ToHex(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
