using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using System.Linq;
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;

namespace Models.Encryption
{
    /// <summary>
    /// Output is Base64 of [32-byte salt][32-byte IV][ciphertext]. Keysize sets the Rijndael block
    /// size, the IV and salt length, and the key length. Changing Keysize or DerivationIterations
    /// makes stored ciphertexts undecryptable.
    /// </summary>
    public static class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int Keysize = 256;

        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;

        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Get the complete stream of bytes that represent:
            // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);

            // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();

            // Get the IV bytes by extracting the next 32 bytes from the supplied cipherText bytes.
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            // Get the actual cipher text bytes by removing the first 64 bytes from the cipherText string.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).
                Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

            // A wrong passphrase or altered bytes usually surfaces as a padding error thrown from
            // DoFinal.
            var keyBytes = GenerateKey(passPhrase, saltStringBytes);
            //Decrypt the string using BounceyCastle
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new global::Org.BouncyCastle.Crypto.Paddings.Pkcs7Padding());
            var paramCipher = new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes);
            cipher.Init(false, paramCipher);
            // GetOutputSize is an upper bound. The real plaintext length is the summed size after
            // padding is stripped.
            byte[] buf = new byte[cipher.GetOutputSize(cipherTextBytes.Length)];
            int size;
            size = cipher.ProcessBytes(cipherTextBytes, 0, cipherTextBytes.Length, buf, 0);
            size += cipher.DoFinal(buf, size);
            var plainText = Encoding.UTF8.GetString(buf, 0, size);
            return plainText;
        }

        public static string Encrypt(string plainText, string passPhrase)
        {
            // Fresh salt and IV on each call, so the same input encrypts differently every time.
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var keyBytes = GenerateKey(passPhrase, saltStringBytes);
            //Encrypt the string using BounceyCastle
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new global::Org.BouncyCastle.Crypto.Paddings.Pkcs7Padding());
            var paramCipher = new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes);
            cipher.Init(true, paramCipher);
            byte[] buf = new byte[cipher.GetOutputSize(plainTextBytes.Length)];
            int size;
            size = cipher.ProcessBytes(plainTextBytes, 0, plainTextBytes.Length, buf, 0);
            // The return value of DoFinal is not needed: the whole buf is the padded ciphertext.
            // For example, 5 plaintext bytes pad to one 32-byte block, giving 96 bytes before
            // Base64. Empty input still yields a full padding block.
            cipher.DoFinal(buf, size);
            return Convert.ToBase64String(saltStringBytes.Concat(ivStringBytes).Concat(buf).ToArray());
        }

        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            var rngCsp = new SecureRandom();
            // Fill the array with cryptographically secure random bytes.
            rngCsp.NextBytes(randomBytes);
            return randomBytes;
        }

        private static byte[] GenerateKey(string password, byte[] salt)
        {
            Pkcs5S2ParametersGenerator pbEngine = new Pkcs5S2ParametersGenerator();
            // PBKDF2 via Pkcs5S2ParametersGenerator. Each passphrase char is narrowed to one byte.
            // A null passphrase throws at ToCharArray.
            pbEngine.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()), salt, DerivationIterations);
            // 256 bits gives a 32-byte key.
            return ((KeyParameter)pbEngine.GenerateDerivedParameters("AES", Keysize)).GetKey();
        }
    }
}
