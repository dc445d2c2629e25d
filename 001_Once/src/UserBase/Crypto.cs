/*
 * Static helpers for RSA signing and AES encryption that pass keys and text around as strings.
 * GenerateKeys exports an RSA key pair as XML. SignData loads the private XML and returns a Base64
 * SHA-256 PKCS#1 v1.5 signature, which VerifyData checks against the public XML. Encrypt and
 * Decrypt are inverses that UTF-8 encode the text, and both need the same key and IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Once.UserBase;

public class Crypto
{
    public static (string, string) GenerateKeys()
    {
        using var rsa = new RSACryptoServiceProvider(4096);
        var publicKey = rsa.ToXmlString(false);
        // ToXmlString(true) includes the private parameters, while the false form holds only
        // modulus and exponent.
        var privateKey = rsa.ToXmlString(true);
        return (publicKey, privateKey);
    }

    public static string SignData(string data, string privateKey)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(privateKey);
        var dataBytes = Encoding.UTF8.GetBytes(data);
        var signature = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    public static bool VerifyData(string data, string signature, string publicKey)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(publicKey);
        var dataBytes = Encoding.UTF8.GetBytes(data);
        // Input that is not Base64 throws FormatException here instead of returning false.
        var signatureBytes = Convert.FromBase64String(signature);
        return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static byte[] Encrypt(string plainText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // With the Aes defaults the output is padded to whole 16-byte blocks, so 5 bytes of text
        // give 16 bytes of ciphertext.
        return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
    }

    public static string Decrypt(byte[] cipherText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        var decryptor = aes.CreateDecryptor();
        // A wrong key or IV usually surfaces as a CryptographicException on padding.
        var plainBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
