using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TortaNex.Config;

namespace TortaNex.Crypto
{
    /// <summary>
    /// Client keys, session keys and the installation id.
    /// </summary>
    public static class Compile
    {
        private const string KeyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A client's secret key is its game licence: it passes only when the licence store holds a
        /// licence for it. Long keys and short ones are looked up alike.
        /// </summary>
        public static bool AuthenticateSecretKey(string key, bool longKey)
        {
            return !string.IsNullOrEmpty(key) && new GameLicenseSql().PullLicense(key).DevKey == key;
        }

        public static string GenRandString(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return new string(bytes.Select(b => KeyCharacters[b % KeyCharacters.Length]).ToArray());
        }

        /// <summary>
        /// The same id for every run on this machine.
        /// </summary>
        public static string GenUniqueID()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.OSVersion}|{Environment.ProcessorCount}"));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }
}
