/*
 * Checks that a string encrypted with AesEncryptionHelper, turned into hex and back, decrypts to
 * the same text, once for a sixteen-byte input and once for a JSON-like one.
 */
using Xunit;

namespace FirebaseMessagingHelper.Tests
{
    public class AesEncryptionHelperTests
    {
        [Theory]
        [InlineData("sixteen bytes!!!")]
        [InlineData("{\"type\": \"service_account\"}")]
        public void EncryptedStringComesBackThroughHex(string sPlain)
        {
            byte[] key = new byte[16];
            byte[] iv = new byte[16];
            // Fixed nonzero key and IV bytes keep each run repeatable.
            for (int i = 0; i < 16; i++)
            {
                key[i] = (byte)(i * 7 + 1);
                iv[i] = (byte)(255 - i);
            }

            string sHex = AesEncryptionHelper.ToHexString(AesEncryptionHelper.EncryptString(sPlain, key, iv));

            Assert.Equal(sPlain, AesEncryptionHelper.DecryptString(AesEncryptionHelper.FromHexString(sHex), key, iv));
        }
    }
}
