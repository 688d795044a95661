using System;
using System.IO;
using System.Security.Cryptography;

namespace Ralmetra.Launcher.Core
{
    /// <summary>RSA with SHA-256 (PKCS#1), which every runtime the launcher meets can check.</summary>
    public static class ManifestSignature
    {
        public static byte[] Sign(byte[] data, SigningKey key)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(key.PrivateKey);
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>False for a wrong signature and for a key or signature that cannot be read.</summary>
        public static bool Verify(byte[] data, byte[] signature, string publicKey)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The publisher's key pair. Only PublicKey goes into launcher.json.</summary>
    public sealed class SigningKey
    {
        private SigningKey(string privateKey, string publicKey)
        {
            PrivateKey = privateKey;
            PublicKey = publicKey;
        }

        public string PrivateKey { get; }
        public string PublicKey { get; }

        /// <summary>
        /// Reads the key kept in path, or makes one and keeps it there, so every publish of a game
        /// signs with the same key.
        /// </summary>
        public static SigningKey LoadOrCreate(string path)
        {
            var exists = File.Exists(path);
            using (var rsa = exists ? RSA.Create() : new RSACryptoServiceProvider(2048))
            {
                if (exists) rsa.FromXmlString(File.ReadAllText(path));
                else File.WriteAllText(path, rsa.ToXmlString(true));
                return new SigningKey(rsa.ToXmlString(true), rsa.ToXmlString(false));
            }
        }
    }
}
