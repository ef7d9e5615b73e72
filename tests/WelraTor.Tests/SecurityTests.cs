/*
 * Checks round trips through CryptoProvider's Encrypt and Decrypt with a key string, the failures
 * Decrypt reports, and the digests GetMAC computes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nortavex.Startup.Security;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class CryptoProviderTests
    {
        readonly CryptoProvider m_Provider = new CryptoProvider();
        /// <summary>
        /// Forty copies of a 12-character phrase make 480 bytes. The data is repetitive enough that
        /// Deflate must shrink the packed result below the input size.
        /// </summary>
        readonly byte[] m_Data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("credentials ", 40)));

        static string Hex(byte[] data)
        {
            // Lower-case hex without separators, matching how the expected digests are written.
            return BitConverter.ToString(data).Replace("-", "").ToLower();
        }

        [Fact]
        public void EncryptedDataComesBackWithTheSameKey()
        {
            var packed = m_Provider.Encrypt(m_Data, "machine;file", EncryptionMethod.RC2_128Bit, CompressionMethod.DeflateCompression, MessageAuthenticationMethod.SHA1);
            Assert.True(packed.Length < m_Data.Length);
            Assert.Equal(m_Data, m_Provider.Decrypt(packed, "machine;file"));

            var plain = m_Provider.Encrypt(m_Data, "machine;file", EncryptionMethod.RC2_128Bit, CompressionMethod.None, MessageAuthenticationMethod.SHA1);
            // Two encryptions of the same input must differ after their first three bytes, so each
            // call adds something random. The first three bytes are left out of the comparison.
            Assert.NotEqual(plain.Skip(3), m_Provider.Encrypt(m_Data, "machine;file", EncryptionMethod.RC2_128Bit, CompressionMethod.None, MessageAuthenticationMethod.SHA1).Skip(3));
            Assert.Equal(m_Data, m_Provider.Decrypt(plain, "machine;file"));
        }

        [Fact]
        public void DecryptRefusesAWrongKeyAlteredAndShortData()
        {
            var data = m_Provider.Encrypt(m_Data, "machine;file", EncryptionMethod.RC2_128Bit, CompressionMethod.DeflateCompression, MessageAuthenticationMethod.SHA1);
            Assert.Throws<CryptographicException>(() => m_Provider.Decrypt(data, "machine;other"));
            // Flipping one bit in the packed data must be caught on decryption.
            data[40] ^= 1;
            Assert.Throws<CryptographicException>(() => m_Provider.Decrypt(data, "machine;file"));
            // Ten zero bytes are too short to be valid packed data.
            Assert.Throws<CryptographicException>(() => m_Provider.Decrypt(new byte[10], "machine;file"));
        }

        [Fact]
        public void MacsAreSha1AndHmacSha1()
        {
            // GetMAC on a string gives plain SHA-1, and with a key it gives HMAC-SHA1. Both are
            // checked against known digests.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Hex(m_Provider.GetMAC("abc")));
            Assert.Equal("effcdf6ae5eb2fa2d27416d5f184df9c259a7c79", Hex(m_Provider.GetMAC(Encoding.ASCII.GetBytes("what do ya want for nothing?"), "Jefe")));
        }
    }
}
