/*
 * Checks that text encrypted with a key and IV decrypts back with the same pair, and that
 * decrypting with the key bytes reversed throws a CryptographicException.
 */
using System.Security.Cryptography;
using Once.UserBase;
using Xunit;

namespace AlraLia.Tests.Licence;

public class CryptoTests
{
    [Fact]
    public void EncryptedTextComesBackOnlyWithTheSameKey()
    {
        byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        byte[] iv = Enumerable.Range(1, 16).Select(i => (byte)(i * 3)).ToArray();
        byte[] cipher = Crypto.Encrypt("slot-1 secret", key, iv);

        Assert.Equal("slot-1 secret", Crypto.Decrypt(cipher, key, iv));
        byte[] otherKey = key.Reverse().ToArray();
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Decrypt(cipher, otherKey, iv));
    }
}
