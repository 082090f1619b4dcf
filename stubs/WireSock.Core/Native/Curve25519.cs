// Stand-in for the vendor core library (not the vendor's code): X25519 keys (WireGuard keys) through
// BouncyCastle.
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

namespace WireSock.Core.Native;

public static class Curve25519
{
    /// <summary>32 random bytes, clamped as an X25519 private key.</summary>
    public static byte[] CreateRandomPrivateKey()
    {
        var key = new byte[X25519.ScalarSize];
        X25519.GeneratePrivateKey(new SecureRandom(), key);
        key[0] &= 248;
        key[31] &= 127;
        key[31] |= 64;
        return key;
    }

    /// <summary>The public key of a 32-byte private key; other lengths throw ArgumentException.</summary>
    public static byte[] GetPublicKey(byte[] privateKey)
    {
        if (privateKey?.Length != X25519.ScalarSize)
        {
            throw new ArgumentException("A private key is 32 bytes long.", nameof(privateKey));
        }

        var publicKey = new byte[X25519.PointSize];
        X25519.GeneratePublicKey(privateKey, 0, publicKey, 0);
        return publicKey;
    }
}
