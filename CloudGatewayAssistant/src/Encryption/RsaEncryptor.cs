using System;
using System.Security.Cryptography;
using System.Text;

namespace Cloud_Gateway_Assistant.Encryption
{
    /// <summary>
    /// Encrypts secrets for the gateway: only the gateway holds the private key to this public key.
    /// </summary>
    public static class RsaEncryptor
    {
        private const string PublicKeyPem = @"
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA316EvuVrZjmXwNMcO6Ob
XrvHCQzK9CuUKZDvsYRza82bmv2qYL8lN3dl/8iMi6asuasPO+dz0mIethoBpQ1p
QdwPGXpJgipPkqcyRt0z8TD48n/xtpRuvnmBPb2pp4OEXJWRmNYd1dWR0v2naDN6
xF9gRDZBr77It73ZAHsg5y+AueP9SfyKClBvDR1NMuTAGrRRSitD90tzLrY8yMIB
T+BOu/FDmOk3hcU7qw9m+FBLTRSnrnfPYOaZLqLiZkyzv9bn2tJ5Pl3gWcR/NUNa
XCzSI90ID/ovy8eP3eeU04aik15scRgW4UNTJJkOrZAzVzrNusF+erR+PVR6r382
IwIDAQAB
-----END PUBLIC KEY-----
";

        // Base64 des RSA-OAEP-Chiffrats (SHA-256)
        public static string EncryptWithPublicKey(string plainText)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            byte[] encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(plainText), RSAEncryptionPadding.OaepSHA256);
            return Convert.ToBase64String(encrypted);
        }
    }
}
