using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FirebaseMessagingHelper
{
    public class AesEncryptionHelper
    {
        private const string TAG = "AesEncryptionHelper";

        // encrypt a byte array with AES encryption
        public static byte[] Encrypt(byte[] value, byte[] key, byte[] IV)
        {
            // make sure we have a valid input to encrypt
            if (value == null)
            {
                return null;
            }

            byte[] encrypted = null;

            // Create an Aes object with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                {
                    // Create the streams used for encryption.
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (BinaryWriter encryptWriter = new BinaryWriter(csEncrypt))
                            {
                                // Write the decrypted byte array to the stream.
                                encryptWriter.Write(value);
                            }

                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }

            }

            // Return the encrypted bytes as a byte array.
            return encrypted;

        }

        // decrypt a byte array with AES decryption
        public static byte[] Decrypt(byte[] value, byte[] key, byte[] IV)
        {
            // make sure we have a valid input to decrypt
            if (value == null)
            {
                return null;
            }

            // Declare the byte array used to hold
            // the decrypted data.
            byte[] decrypted = null;

            // Create an Aes object with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = IV;

                // Create a decryptor to perform the stream transform.
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                {
                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(value))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (BinaryReader decryptReader = new BinaryReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream.
                                decrypted = decryptReader.ReadBytes(value.Length);
                            }
                        }
                    }
                }

            }

            // Return the decrypted bytes as a byte[].
            return decrypted;

        }

        public static byte[] EncryptString(string sString, byte[] key, byte[] IV)
        {

            // AES needs 128-bit blocks, so we need our string to be fixed sized based on multiples of 16 bytes
            byte[] cbValue = Encoding.UTF8.GetBytes(sString);
            if (cbValue.Length % 16 != 0)
            {
                Array.Resize(ref cbValue, cbValue.Length + (16 - cbValue.Length % 16) - 1);
            }

            // encrypt the byte array
            return Encrypt(cbValue, key, IV);

        }

        public static byte[] EncryptStringRandom(string sString, out byte[] key, out byte[] IV)
        {

            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                // generate a random initialization vector
                IV = new byte[16];
                rand.GetBytes(IV);

                // generate a random key (we'll use 128-bits just for demonstration)
                key = new byte[16];
                rand.GetBytes(key);
            }

            // encrypt the plain text
            byte[] cbResult = EncryptString(sString, key, IV);

            // let's show how to encrypt:
            string sOutput = "";
            for (int i = 0; i < key.Length; i++)
            {
                if (sOutput.Length > 0)
                {
                    sOutput += ", ";
                }
                sOutput += "0x" + BitConverter.ToString(key, i, 1);
            }
            sOutput = "byte[] key = {" + sOutput + "};";

            string sIV = "";
            for (int i = 0; i < IV.Length; i++)
            {
                if (sIV.Length > 0)
                {
                    sIV += ", ";
                }
                sIV += "0x" + BitConverter.ToString(IV, i, 1);
            }
            sIV = "byte[] iv = {" + sIV + "};";

            string sOutputTotal = sOutput + "\r\n" + sIV;
            sOutputTotal += "\r\nreturn AesEncryptionHelper.DecryptString(AesEncryptionHelper.FromHexString(\"" + ToHexString(cbResult) + "\"), key, iv);";

            Log.d(TAG, "EncryptStringRandom()\r\n" + sOutputTotal);

            return cbResult;
        }

        public static string DecryptString(byte[] value, byte[] key, byte[] IV)
        {

            // decrypt the byte array
            byte[] valueDecrypted = Decrypt(value, key, IV);

            // convert the byte array to a string, address zero is null terminator
            int iNullAddress = valueDecrypted.Length;
            for (int i = 0; i < valueDecrypted.Length; i++)
            {
                if (valueDecrypted[i] == 0)
                {
                    iNullAddress = i; break;
                }
            }
            return Encoding.UTF8.GetString(valueDecrypted, 0, iNullAddress);

        }

        public static string ToHexString(byte[] value)
        {
            return BitConverter.ToString(value).Replace("-", "");
        }

        public static byte[] FromHexString(string sValue)
        {
            int iLen = sValue.Length;

            byte[] arrBytes = new byte[iLen / 2];

            for (int i = 0; i < iLen; i += 2)
            {
                arrBytes[i / 2] = Convert.ToByte(sValue.Substring(i, 2), 16);
            }

            return arrBytes;
        }

    }
}
