/*
 * Turns text into a Base64 token and back. On the way in, each UTF-8 byte goes through a fixed
 * bit-level scramble, the scrambled bytes are AES-CBC encrypted under the caller's key with a
 * fresh IV stored in front of the ciphertext, and the result is Base64 encoded. Decrypt walks the
 * same path backwards. The scramble works on 32-bit ints written out as binary strings and cut
 * into eight 4-bit chunks, and SplitChunks and ReconstructInt convert between the two forms for
 * every step. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace LansaNia
{
    public class Encryption
    {
        public static string Encrypt(string toEncrypt, byte[] theKey)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(toEncrypt);

            var shuffled = new List<byte>();

            foreach (var b in bytes)
            {
                // Shuffle returns an int and the cast keeps its low 8 bits, so each input byte
                // yields exactly one output byte and the length is preserved.
                shuffled.Add((byte)Shuffle(b));
            }
            bytes = shuffled.ToArray();

            // theKey goes straight to AES, so it must be 16, 24 or 32 bytes long or creating the
            // encryptor throws.
            byte[] encrypted = CryptoHelper.EncryptData(bytes, theKey);
            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string toDecrypt, byte[] theKey)
        {
            // Malformed Base64 throws FormatException here, and the decoded bytes must start with
            // the 16-byte IV that EncryptData writes.
            byte[] bytes = Convert.FromBase64String(toDecrypt);

            var unshuffled = new List<byte>();

            // Decryption comes before unscrambling, the mirror of Encrypt, where scrambling came
            // first.
            bytes = CryptoHelper.DecryptData(bytes, theKey);

            foreach (var b in bytes)
            {
                unshuffled.Add((byte)Unshuffle(b));
            }
            bytes = unshuffled.ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        #region Shuffling/Unshuffling
        /// <summary>
        /// Runs ShufflePart, a full 32-bit mirror, ShufflePart again, and then swaps the second and
        /// third 4-bit chunks.
        /// </summary>
        private static int Shuffle(int input)
        {
            input = ShufflePart(input);
            input = ReverseBits(input);
            input = ShufflePart(input);

            //special part
            var chunks = SplitChunks(input);
            string temp = chunks[1];
            chunks[1] = chunks[2];
            chunks[2] = temp;
            input = ReconstructInt(chunks);

            // The shift is arithmetic, so a set top bit fills with ones, but the caller's byte
            // cast keeps only what were bits 16 to 23 of the scrambled value.
            input >>= 16;

            return input;
        }

        private static int ShufflePart(int input)
        {
            var chunks = SplitChunks(input);

            chunks = ShuffleChunks(chunks);

            input = ReconstructInt(chunks);

            return input;
        }

        /// <summary>
        /// Joins the chunks in array order, most significant first, and parses base 2; a 32-digit
        /// string starting with 1 parses as a negative int.
        /// </summary>
        private static int ReconstructInt(string[] chunks)
        {
            string bits = "";
            foreach (var chunk in chunks)
            {
                bits += chunk;
            }
            return Convert.ToInt32(bits, 2);
        }

        private static string[] SplitChunks(int input)
        {
            // Convert.ToString gives minimal digits for non-negative values and 32
            // two's-complement digits for negatives, so padding makes every result exactly 32
            // characters. Example: 5 becomes 28 zeros then 0101, so chunks[7] is "0101" and the
            // other chunks are "0000".
            string output = Convert.ToString(input, 2).PadLeft(32, '0');
            char[] chars = output.ToArray();

            string[] chunks = new string[8];
            for (int i = 0; i < 8; i++)
            {
                string chunk = "";

                chunk += chars[i * 4];
                chunk += chars[i * 4 + 1];
                chunk += chars[i * 4 + 2];
                chunk += chars[i * 4 + 3];
                chunks[i] = chunk;
            }

            return chunks;
        }

        private static string[] ShuffleChunks(string[] chunks)
        {
            //first part
            for (int i = 1; i < 8; i += 2)
            {
                // Odd-indexed chunks swap their two middle bits: "0101" becomes "0011".
                var chars = chunks[i].ToArray();
                string temp = "";
                temp += chars[0];
                temp += chars[2];
                temp += chars[1];
                temp += chars[3];

                chunks[i] = temp;
            }
            // Reversing and then swapping halves leaves each half reversed in place, so chunk
            // order 0..7 becomes 3,2,1,0,7,6,5,4.
            chunks = chunks.Reverse().ToArray();
            string[] firstHalf = new string[4];
            firstHalf[0] = chunks[0];
            firstHalf[1] = chunks[1];
            firstHalf[2] = chunks[2];
            firstHalf[3] = chunks[3];

            chunks[0] = chunks[4];
            chunks[1] = chunks[5];
            chunks[2] = chunks[6];
            chunks[3] = chunks[7];

            chunks[4] = firstHalf[0];
            chunks[5] = firstHalf[1];
            chunks[6] = firstHalf[2];
            chunks[7] = firstHalf[3];

            //second part
            var top = new string[4];
            var bottom = new string[4];

            // Even positions gather into slots 0-3 and odd positions into slots 4-7, so order
            // a,b,c,d,e,f,g,h becomes a,c,e,g,b,d,f,h.
            top[0] = chunks[1];
            top[1] = chunks[3];
            top[2] = chunks[5];
            top[3] = chunks[7];

            bottom[0] = chunks[0];
            bottom[1] = chunks[2];
            bottom[2] = chunks[4];
            bottom[3] = chunks[6];

            chunks[0] = bottom[0];
            chunks[1] = bottom[1];
            chunks[2] = bottom[2];
            chunks[3] = bottom[3];

            chunks[4] = top[0];
            chunks[5] = top[1];
            chunks[6] = top[2];
            chunks[7] = top[3];

            //third part
            for (int i = 1; i < 8; i += 2)
            {
                var chars = chunks[i].ToArray();
                string temp = "";
                // Odd-indexed chunks now swap bits in pairs: "abcd" becomes "badc".
                temp += chars[1];
                temp += chars[0];
                temp += chars[3];
                temp += chars[2];

                chunks[i] = temp;
            }

            return chunks;
        }

        /// <summary>
        /// Puts the byte back into bits 16 to 23, where Shuffle took it from. It then applies the
        /// chunk 1/2 swap, UnshufflePart, ReverseBits and UnshufflePart, which are the Shuffle
        /// steps in the opposite order.
        /// </summary>
        private static int Unshuffle(int input)
        {
            input <<= 16;

            var chunks = SplitChunks(input);
            string temp = chunks[1];
            chunks[1] = chunks[2];
            chunks[2] = temp;
            input = ReconstructInt(chunks);

            input = UnshufflePart(input);
            input = ReverseBits(input);
            input = UnshufflePart(input);
            return input;
        }

        private static string[] UnshuffleChunks(string[] chunks)
        {
            //first part
            for (int i = 1; i < 8; i += 2)
            {
                // Odd chunks swap bits in pairs, matching the third part of ShuffleChunks.
                var chars = chunks[i].ToArray();
                string temp = "";
                temp += chars[1];
                temp += chars[0];
                temp += chars[3];
                temp += chars[2];

                chunks[i] = temp;
            }
            var top = new string[4];
            var bottom = new string[4];

            // Chunks 1-3 move to slots 2, 4 and 6, and chunks 4-6 move to slots 1, 3 and 5, while
            // chunks 0 and 7 stay where they are.
            top[1] = chunks[1];
            top[2] = chunks[2];
            top[3] = chunks[3];

            bottom[0] = chunks[4];
            bottom[1] = chunks[5];
            bottom[2] = chunks[6];

            chunks[2] = top[1];
            chunks[4] = top[2];
            chunks[6] = top[3];

            chunks[1] = bottom[0];
            chunks[3] = bottom[1];
            chunks[5] = bottom[2];
            //second part
            string[] firstHalf = new string[4];
            firstHalf[0] = chunks[0];
            firstHalf[1] = chunks[1];
            firstHalf[2] = chunks[2];
            firstHalf[3] = chunks[3];

            chunks[0] = chunks[4];
            chunks[1] = chunks[5];
            chunks[2] = chunks[6];
            chunks[3] = chunks[7];

            chunks[4] = firstHalf[0];
            chunks[5] = firstHalf[1];
            chunks[6] = firstHalf[2];
            chunks[7] = firstHalf[3];
            //third part
            chunks = chunks.Reverse().ToArray();
            for (int i = 1; i < 8; i += 2)
            {
                var chars = chunks[i].ToArray();
                string temp = "";
                temp += chars[0];
                temp += chars[2];
                temp += chars[1];
                temp += chars[3];

                chunks[i] = temp;
            }

            return chunks;
        }

        private static int UnshufflePart(int input)
        {
            var chunks = SplitChunks(input);

            chunks = UnshuffleChunks(chunks);

            input = ReconstructInt(chunks);

            return input;
        }
        #endregion

        #region Reversing
        /// <summary>
        /// Mirrors all 32 bits of the padded binary form, so 1 becomes a 1 followed by 31 zeros,
        /// which parses as int.MinValue and reverses back to 1.
        /// </summary>
        private static int ReverseBits(int input)
        {
            string output = Convert.ToString(input, 2).PadLeft(32, '0');

            char[] chars = output.ToArray().Reverse().ToArray();

            output = "";

            foreach (var bit in chars)
            {
                output += bit;
            }

            input = Convert.ToInt32(output, 2);

            return input;
        }
        #endregion
    }

    /// <summary>
    /// Both methods share one byte layout: a 16-byte IV followed by AES-CBC ciphertext with the
    /// platform's default padding.
    /// </summary>
    static class CryptoHelper
    {
        public static byte[] EncryptData(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                // A new random IV on each call makes repeated encryptions of the same bytes
                // differ. It is written first so that DecryptData can read it back.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor(key, aes.IV))
                    using (var memoryStream = new MemoryStream())
                    {
                        memoryStream.Write(aes.IV, 0, aes.IV.Length);
                        // Leaving this using block disposes the CryptoStream, which writes the
                        // final padded block, so ToArray must come after it or the last block
                        // would be missing.
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(data, 0, data.Length);
                        }

                        return memoryStream.ToArray();
                    }
            }
        }
        public static byte[] DecryptData(byte[] encrypted, byte[] key)
        {
            // An input shorter than 16 bytes makes BlockCopy throw. The memory stream below starts
            // right after the IV and covers the rest.
            var iv = new byte[16];
            Buffer.BlockCopy(encrypted, 0, iv, 0, iv.Length);
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor(key, iv))
                    using (var memoryStream = new MemoryStream(encrypted, iv.Length, encrypted.Length - iv.Length))
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            using (var writeMemoryStream = new MemoryStream())
                            {
                                // Reading to the end lets the CryptoStream remove the padding, so
                                // a wrong key or damaged data usually shows up here as a
                                // CryptographicException.
                                cryptoStream.CopyTo(writeMemoryStream);
                                return writeMemoryStream.ToArray();
                            }
            }
        }
    }
}
