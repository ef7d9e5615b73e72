/*
 * Protects byte data under a key string in three steps: optional Deflate compression, then RC2
 * encryption with a 128-bit key, then an HMAC-SHA1 over the whole preceding output. Encrypt draws
 * a fresh random salt and IV on each call. Both Encrypt and Decrypt pass the salt through
 * DeriveKeys, so the same key string yields matching cipher and MAC keys. Decrypt checks the
 * header and the MAC before decrypting.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Nortavex.Startup.Security
{
    public enum EncryptionMethod : byte
    {
        RC2_128Bit = 1
    }

    public enum CompressionMethod : byte
    {
        None = 0,
        DeflateCompression = 1
    }

    public enum MessageAuthenticationMethod : byte
    {
        SHA1 = 1
    }

    /// <summary>
    /// Encrypts and authenticates data under a key string.
    /// Layout: header (encryption, compression, mac method), salt, IV, cipher text, HMAC-SHA1 of all before it.
    /// </summary>
    public class CryptoProvider
    {
        const int HeaderLength = 3;
        const int SaltLength = 16;
        const int IVLength = 8;
        /// <summary>
        /// Every packet therefore has at least 3 + 16 + 8 + 20 = 47 bytes, which is the minimum
        /// Decrypt accepts.
        /// </summary>
        const int MACLength = 20;

        /// <summary>
        /// Plain, unkeyed SHA-1 of the UTF-8 text, unlike the keyed overload below.
        /// </summary>
        public byte[] GetMAC(string text)
        {
            using (var sha = SHA1.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        public byte[] GetMAC(byte[] data, string key)
        {
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                return hmac.ComputeHash(data);
            }
        }

        // the RC2 key (128 bit) and the HMAC key, both derived from the key string and the salt
        void DeriveKeys(string key, byte[] salt, out byte[] cipherKey, out byte[] macKey)
        {
            // PBKDF2 with 1000 iterations. The two GetBytes calls draw consecutive output, so the
            // first 16 bytes become the RC2 key and the next 20 the HMAC key; swapping the calls
            // would change both keys.
            using (var kdf = new Rfc2898DeriveBytes(key, salt, 1000))
            {
                cipherKey = kdf.GetBytes(16);
                macKey = kdf.GetBytes(20);
            }
        }

        public byte[] Encrypt(byte[] data, string key, EncryptionMethod encryption, CompressionMethod compression, MessageAuthenticationMethod mac)
        {
            if (compression == CompressionMethod.DeflateCompression)
            {
                var packed = new MemoryStream();
                // Disposing the DeflateStream flushes its last block. ToArray is read afterwards,
                // which works because MemoryStream.ToArray still works after the stream is closed.
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress))
                {
                    deflate.Write(data, 0, data.Length);
                }
                data = packed.ToArray();
            }

            var salt = new byte[SaltLength];
            var iv = new byte[IVLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            byte[] cipherKey, macKey;
            DeriveKeys(key, salt, out cipherKey, out macKey);

            var output = new MemoryStream();
            output.Write(new byte[] { (byte)encryption, (byte)compression, (byte)mac }, 0, HeaderLength);
            output.Write(salt, 0, SaltLength);
            output.Write(iv, 0, IVLength);
            using (var rc2 = RC2.Create())
            {
                rc2.KeySize = 128;
                using (var encryptor = rc2.CreateEncryptor(cipherKey, iv))
                {
                    // RC2 pads to its 8-byte block with the default PKCS7 padding, so, for
                    // example, 100 input bytes give 104 cipher bytes and a 151-byte result.
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    output.Write(cipher, 0, cipher.Length);
                }
            }
            using (var hmac = new HMACSHA1(macKey))
            {
                // The MAC covers the header, salt, IV and cipher text, so a changed header byte is
                // detected as well.
                var digest = hmac.ComputeHash(output.ToArray());
                output.Write(digest, 0, MACLength);
            }
            return output.ToArray();
        }

        public byte[] Decrypt(byte[] data, string key)
        {
            if (data == null || data.Length < HeaderLength + SaltLength + IVLength + MACLength
                || data[0] != (byte)EncryptionMethod.RC2_128Bit || data[2] != (byte)MessageAuthenticationMethod.SHA1
                || !Enum.IsDefined(typeof(CompressionMethod), data[1]))
                throw new CryptographicException("Unknown or damaged encrypted data");

            var salt = new byte[SaltLength];
            var iv = new byte[IVLength];
            Array.Copy(data, HeaderLength, salt, 0, SaltLength);
            Array.Copy(data, HeaderLength + SaltLength, iv, 0, IVLength);
            byte[] cipherKey, macKey;
            DeriveKeys(key, salt, out cipherKey, out macKey);

            // For a 151-byte packet the MAC starts at byte 131, and the cipher text spans bytes 27
            // to 130.
            int signedLength = data.Length - MACLength;
            using (var hmac = new HMACSHA1(macKey))
            {
                var digest = hmac.ComputeHash(data, 0, signedLength);
                // Differences are OR-ed over all 20 bytes instead of returning at the first
                // mismatch, so the time the comparison takes does not depend on where the bytes
                // differ.
                int difference = 0;
                for (int i = 0; i < MACLength; i++)
                    difference |= digest[i] ^ data[signedLength + i];
                if (difference != 0)
                    throw new CryptographicException("Wrong key or altered data");
            }

            int start = HeaderLength + SaltLength + IVLength;
            byte[] plain;
            using (var rc2 = RC2.Create())
            {
                rc2.KeySize = 128;
                using (var decryptor = rc2.CreateDecryptor(cipherKey, iv))
                {
                    plain = decryptor.TransformFinalBlock(data, start, signedLength - start);
                }
            }

            // Compression is undone after decryption, the reverse of the order Encrypt uses.
            if (data[1] == (byte)CompressionMethod.DeflateCompression)
            {
                var unpacked = new MemoryStream();
                using (var deflate = new DeflateStream(new MemoryStream(plain), CompressionMode.Decompress))
                {
                    deflate.CopyTo(unpacked);
                }
                plain = unpacked.ToArray();
            }
            return plain;
        }
    }
}
