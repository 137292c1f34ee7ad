/*
 * Keeps a bearer token in a file, reusing it when the file exists and otherwise writing 32 random
 * bytes as 64 hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace CybeLio.AutoCadMcpBridge
{
    internal static class TokenStore
    {
        public static string LoadOrCreate(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Trim drops whitespace, such as a trailing newline, added when the file is edited.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(path, token, new UTF8Encoding(false));
            return token;
        }
    }
}
