using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalnoDor.Core.IO
{
    public static class FilePathHelper
    {
        /// <summary>
        /// Full path without trailing separators, so one file always gives one string.
        /// </summary>
        public static string NormalizePath(string path)
        {
            // GetFullPath resolves relative input against the current directory and throws on
            // malformed paths. TryPersistFolder turns that into an error message.
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full);
            // A bare root is kept as is. "C:\" stays "C:\" because trimming would give "C:", which
            // is drive-relative. "C:\Work\" becomes "C:\Work".
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>
        /// A registry-safe key for a normalized path: the hex SHA-256 of its UTF-8 bytes.
        /// </summary>
        public static string GetFileKey(string normalizedPath)
        {
            using var sha = SHA256.Create();
            // The key is always 64 lowercase hex characters, whatever the path length.
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedPath));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
