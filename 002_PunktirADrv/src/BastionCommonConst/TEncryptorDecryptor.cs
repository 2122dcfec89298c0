using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BastionCommonConst
{
    /// <summary>
    /// Symmetric cipher for stored passwords: the configurator stores the encrypted text, the driver
    /// decrypts it. AES-CBC with a key from SHA-256 of the key text; the stored form is Base64 of
    /// the random IV followed by the cipher text. An empty string stays empty.
    /// </summary>
    internal static class TEncryptorDecryptor
    {
        private const string DefaultKey = "BastionCommonConst.TEncryptorDecryptor";

        public static string Encrypt(string AText, string AKey = null)
        {
            if (string.IsNullOrEmpty(AText))
                return "";
            using (Aes LAes = CreateAes(AKey))
            {
                LAes.GenerateIV();
                using (MemoryStream LStream = new MemoryStream())
                {
                    LStream.Write(LAes.IV, 0, LAes.IV.Length);
                    using (CryptoStream LCrypto = new CryptoStream(LStream, LAes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] LData = Encoding.UTF8.GetBytes(AText);
                        LCrypto.Write(LData, 0, LData.Length);
                    }
                    return Convert.ToBase64String(LStream.ToArray());
                }
            }
        }

        public static string Decrypt(string AText, string AKey = null)
        {
            if (string.IsNullOrEmpty(AText))
                return "";
            byte[] LData = Convert.FromBase64String(AText);
            using (Aes LAes = CreateAes(AKey))
            {
                byte[] LIV = new byte[LAes.BlockSize / 8];
                Array.Copy(LData, LIV, LIV.Length);
                LAes.IV = LIV;
                using (ICryptoTransform LDecryptor = LAes.CreateDecryptor())
                {
                    byte[] LPlain = LDecryptor.TransformFinalBlock(LData, LIV.Length, LData.Length - LIV.Length);
                    return Encoding.UTF8.GetString(LPlain);
                }
            }
        }

        private static Aes CreateAes(string AKey)
        {
            Aes LAes = Aes.Create();
            using (SHA256 LSha = SHA256.Create())
                LAes.Key = LSha.ComputeHash(Encoding.UTF8.GetBytes(AKey ?? DefaultKey));
            return LAes;
        }
    }
}
