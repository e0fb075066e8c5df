/*
 * Checks Encryption with one shared random 32-byte key: its Base64 output splits into a 16-byte IV
 * and AES-CBC ciphertext, and Decrypt restores multi-block UTF-8 text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LansaNia.Tests
{
    public class EncryptionTests
    {
        private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

        [Fact]
        public void EncryptGivesIvThenCipherTextOfShuffledBytes()
        {
            var text = "hello world";
            var plain = Encoding.UTF8.GetBytes(text);

            var result = Encryption.Encrypt(text, Key);

            var bytes = Convert.FromBase64String(result);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // The inner plaintext keeps the original length yet differs from it, so Encrypt
                // changes the bytes before the AES step.
                var inner = aes.DecryptCbc(bytes.Skip(16).ToArray(), bytes.Take(16).ToArray());
                Assert.Equal(plain.Length, inner.Length);
                Assert.NotEqual(plain, inner);
            }
            // Encrypting the same input twice must give different output, so the result is not
            // deterministic.
            Assert.NotEqual(result, Encryption.Encrypt(text, Key));
        }

        [Fact]
        public void DecryptGivesBackTextOfSeveralBlocks()
        {
            // Accented and multi-byte characters stretch the UTF-8 form across several 16-byte
            // blocks.
            var text = "Café crème, größer Bär, déjà vu ✓ — the quick brown fox jumps ✓";

            var result = Encryption.Decrypt(Encryption.Encrypt(text, Key), Key);

            Assert.Equal(text, result);
        }
    }
}
