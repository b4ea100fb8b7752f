/*
 * Stores a directory's service-account details, holding the password only in encrypted form in
 * Password. PasswordDecrypted converts it to and from plain text on every access. The nested
 * StringCipher does the work: Encrypt derives a key from a passphrase and a fresh random salt,
 * encrypts with CBC-mode Rijndael and PKCS7 padding, and packs salt, IV and ciphertext into one
 * Base64 string. Decrypt splits that string at the same offsets and reverses the steps.
 */
using Models.Tenancy;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Models
{
    public class DirectoryAccount: IMustHaveTenant
    {
        [Key]
        public int Id { get; set; }
        [Display(Name = "Directory ID")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        [Required]
        public string DirectoryId { get; set; }
        [Display(Name = "FQDN")]
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        [Required]
        public string Domain { get; set; }
        [Display(Name = "Service Account")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        [Required]
        public string Account { get; set; }
        [Display(Name = "Password")]
        [Required]
        public string Password { get; set; }
        [Display(Name = "Netbios Name")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        [Required]
        public string NetBios { get; set; }

        [Display(Name = "Users OU")]
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string DefaultOu { get; set; }
        [Display(Name = "Custom KMS Key")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string KMSKey { get; set; }

        public bool Hide { get; set; }
        /// <summary>
        /// Defaults to true, so new accounts start as integrated unless the flag is set otherwise.
        /// </summary>
        public bool ADIntegrated { get; set; } = true;

        public string SyncCookie { get; set; }

        /// <summary>
        /// Not mapped, so only the ciphertext in Password is stored; each get runs a full
        /// decryption and each set runs a fresh encryption.
        /// </summary>
        [NotMapped]
        public string PasswordDecrypted
        {
            get
            {
                if (Password != null)
                {
                    return StringCipher.Decrypt(Password, "YOUR_PASSPHRASE_HERE");
                }
                return null;
            }
            set
            {
                // A null value is ignored rather than clearing Password, so assigning null keeps
                // the existing encrypted value.
                if (value != null)
                {
                    Password = StringCipher.Encrypt(value, "YOUR_PASSPHRASE_HERE");
                }
            }
        }
        public string TenantId { get; set; }
        public static class StringCipher
        {
            /// <summary>
            /// Used both as the Rijndael block size and as the key size in bits; divided by 8, it
            /// gives the 32-byte salt and IV lengths that Decrypt slices by.
            /// </summary>
            private const int Keysize = 256;
            /// <summary>
            /// Key derivation depends on this count, so changing it makes existing ciphertexts fail
            /// to decrypt with the same passphrase.
            /// </summary>
            private const int DerivationIterations = 1000;

            public static string Encrypt(string plainText, string passPhrase)
            {
                var saltStringBytes = Generate256BitsOfRandomEntropy();
                // The IV is 32 bytes because the Rijndael block here is 256 bits, not the 128 bits
                // of AES.
                var ivStringBytes = Generate256BitsOfRandomEntropy();
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                var keyBytes = GenerateKey(passPhrase, saltStringBytes);
                PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(
                    new CbcBlockCipher(
                        new RijndaelEngine(Keysize)), new Pkcs7Padding());
                cipher.Init(true, new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes));
                // For encryption, GetOutputSize returns the exact padded length; for example, 10
                // plaintext bytes pad to one 32-byte block, so the whole buffer is ciphertext.
                byte[] comparisonBytes = new byte[cipher.GetOutputSize(plainTextBytes.Length)];
                var length = cipher.ProcessBytes(plainTextBytes, 0, plainTextBytes.Length, comparisonBytes, 0);
                cipher.DoFinal(comparisonBytes, length);
                // Layout is bytes 0 to 31 salt, 32 to 63 IV, then ciphertext; a 10-byte plaintext
                // gives 96 bytes, or 128 Base64 characters.
                return Convert.ToBase64String(saltStringBytes.Concat(ivStringBytes).Concat(comparisonBytes).ToArray());
            }

            public static string Decrypt(string cipherText, string passPhrase)
            {

                // Input that is not valid Base64 throws here, and nothing in this method catches
                // it.
                var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();

                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();

                var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).ToArray();


                var keyBytes = GenerateKey(passPhrase, saltStringBytes);

                PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(
                       new CbcBlockCipher(
                           new RijndaelEngine(Keysize)), new Pkcs7Padding());
                cipher.Init(false, new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes));
                // For decryption the buffer can be larger than the plaintext, so the real length
                // is tracked separately.
                byte[] comparisonBytes = new byte[cipher.GetOutputSize(cipherTextBytes.Length)];
                var length = cipher.ProcessBytes(cipherTextBytes, 0, cipherTextBytes.Length, comparisonBytes, 0);
                // Adds the bytes DoFinal writes after stripping the padding, so the returned
                // string ends at the true plaintext rather than including buffer slack; a wrong
                // passphrase or altered data usually makes the padding check throw instead.
                length += cipher.DoFinal(comparisonBytes, length);
                return Encoding.UTF8.GetString(comparisonBytes, 0, length);
            }
            /// <summary>
            /// PBKDF2 is deterministic, so the same passphrase and salt always yield the same
            /// 256-bit key, which lets Decrypt rebuild it from the stored salt.
            /// </summary>
            private static byte[] GenerateKey(string password, byte[] salt)
            {
                var pdb = new Pkcs5S2ParametersGenerator();
                pdb.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()), salt, DerivationIterations);
                return ((KeyParameter)pdb.GenerateDerivedParameters("AES", Keysize)).GetKey();
            }
            /// <summary>
            /// Fresh random bytes on every call mean that encrypting the same text twice yields
            /// different strings, and both decrypt correctly.
            /// </summary>
            static byte[] Generate256BitsOfRandomEntropy()
            {
                var randomBytes = new byte[32];
                using (var rngCsp = new RNGCryptoServiceProvider())
                {
                    rngCsp.GetBytes(randomBytes);
                }
                return randomBytes;
            }

        }
    }
}
