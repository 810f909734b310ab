using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Шифрование кода регистрации и чтение ключей активации
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// Зашифровать текст алгоритмом Rijndael (CBC)
        /// </summary>
        /// <param name="plainText">Исходный текст</param>
        /// <param name="passPhrase">Пароль, из которого получается ключ</param>
        /// <param name="saltValue">Соль (ASCII)</param>
        /// <param name="hashAlgorithm">Алгоритм хеширования для получения ключа</param>
        /// <param name="passwordIterations">Число итераций получения ключа</param>
        /// <param name="initVector">Вектор инициализации (ASCII, 16 символов)</param>
        /// <param name="keySize">Размер ключа в битах</param>
        /// <returns>Зашифрованный текст в Base64</returns>
        public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm,
            int passwordIterations, string initVector, int keySize)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations))
            using (var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC })
            using (var encryptor = symmetricKey.CreateEncryptor(password.GetBytes(keySize / 8), Encoding.ASCII.GetBytes(initVector)))
            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                }

                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Раскодировать текст из Base64
        /// </summary>
        /// <param name="text">Текст в Base64</param>
        /// <returns>Текст в UTF-8 или пустая строка, если входной текст не в Base64</returns>
        public static string Base64Decode(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }
}
