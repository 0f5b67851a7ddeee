// Stand-in for Xamarin.Essentials: SecureStorage, which Android keeps AES-encrypted in shared preferences of its own, under a key
// held by the device's keystore. Here: <PRISARO_DATA>/shared_prefs/securestorage.json, the key in <PRISARO_DATA>/keystore/ (the
// device stand-in has no keystore to guard it).
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Encrypts each value with AES-CBC under a 32-byte key made on first use, stores the IV
    /// followed by the ciphertext as Base64 in one JSON dictionary, and rewrites that whole file
    /// under a lock on each change.
    /// </summary>
    public static class SecureStorage
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "shared_prefs", "securestorage.json");

        static byte[] Key()
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "keystore", "securestorage.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }

        static bool Write(string key, string encrypted)
        {
            lock (gate)
            {
                var values = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
                bool had = values.Remove(key);
                if (encrypted != null)
                    values[key] = encrypted;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return had;
            }
        }

        public static Task SetAsync(string key, string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), iv);
                var stored = new byte[iv.Length + cipher.Length];
                iv.CopyTo(stored, 0);
                cipher.CopyTo(stored, iv.Length);
                Write(key, System.Convert.ToBase64String(stored));
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => Write(key, null);
    }
}
