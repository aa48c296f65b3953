/*
 * Decrypts client payloads: AESDecrypt opens the body under a key derived from the request guid,
 * decryptWithPrivateKey opens the client's hash with an RSA PEM key, and getHash gives the SHA-256
 * hex of text.
 */
using System.Security.Cryptography;
using System.Text;

namespace BELVITRA.services
{
    public class decryptService
    {
        // encData: base64 of a 16-byte IV followed by AES-256-CBC ciphertext; the key is SHA-256 of the guid.
        public string AESDecrypt(string guid, string encData)
        {
            byte[] data = Convert.FromBase64String(encData);
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(guid));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], data[..16]));
        }

        public string getHash(string text)
        {
            // The hex is uppercase, 64 characters for the 32-byte digest; the test client encrypts
            // a lowercase hash.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public string decryptWithPrivateKey(string encHashData, string key)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(key);
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encHashData), RSAEncryptionPadding.Pkcs1));
        }
    }
}
