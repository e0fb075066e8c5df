/*
 * Encrypts args[1] under the Base64-decoded key from args[0], prints the ciphertext, then prints
 * it decrypted again.
 */
using System;

namespace LansaNia.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var key = Convert.FromBase64String(args[0]);

            var encrypted = Encryption.Encrypt(args[1], key);
            Console.WriteLine(encrypted);
            Console.WriteLine(Encryption.Decrypt(encrypted, key));
        }
    }
}
