/*
 * Exercises RSAKeyPair and RSAPubkey with xUnit: encryption round trips, signing, packing, binary
 * serialization, named containers, XML import and equality. Two shared pairs and a 300-byte
 * payload serve most tests. Tests that dispose or store keys build their own pairs so that the
 * shared ones stay usable.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Cyvitix.Installer;
using Xunit;

public class RSAKeyTests
{
    static readonly RSAKeyPair s_Pair = new RSAKeyPair();
    static readonly RSAKeyPair s_Other = new RSAKeyPair();
    /// <summary>
    /// The byte cast wraps, so the payload runs from 0 to 255 and then from 0 to 43; 300 bytes
    /// spans several RSA blocks, so encryption has to split it.
    /// </summary>
    static readonly byte[] s_Data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

    /// <summary>
    /// This succeeds only when the public key and the pair hold the same key.
    /// </summary>
    static bool RoundTrips(RSAPubkey pub, RSAKeyPair pair)
    {
        byte[] enc = pub.Encrypt(s_Data, 0, s_Data.Length);
        return pair.Decrypt(enc, 0, enc.Length).SequenceEqual(s_Data);
    }

    [Fact]
    public void KeyPairExposesItsKeysAndRefusesPublicOnlyOrDisposedUse()
    {
        // PrivateKeyParameters carries D while PublicKeyParameters does not, and building a pair
        // from public parameters alone is refused with ASSecurityException.
        RSAParameters priv = s_Pair.PrivateKeyParameters;
        Assert.NotNull(priv.D);
        Assert.Null(s_Pair.PublicKeyParameters.D);
        Assert.Equal(s_Pair.PublicKeyParameters.Modulus, s_Pair.PublicKey.Key.Modulus);

        RSAKeyPair copy = new RSAKeyPair(priv);
        Assert.True(copy.Equals(s_Pair));
        Assert.True(RoundTrips(s_Pair.PublicKey, copy));
        Assert.Throws<ASSecurityException>(() => new RSAKeyPair(s_Pair.PublicKeyParameters));

        RSAPubkey pub = copy.PublicKey;
        // Once disposed, both the pair and a public key taken from it refuse every operation with
        // ASSecurityException, including reading PublicKey.
        copy.Dispose();
        pub.Dispose();
        Assert.Throws<ASSecurityException>(() => copy.Sign(s_Data));
        Assert.Throws<ASSecurityException>(() => copy.PublicKey);
        Assert.Throws<ASSecurityException>(() => pub.Encrypt(s_Data, 0, 1));
        Assert.Throws<ASSecurityException>(() => pub.ValidateSignature(s_Data, new byte[128]));
    }

    [Fact]
    public void EncryptThenDecryptGivesTheDataBackAndChecksRanges()
    {
        RSAPubkey pub = s_Pair.PublicKey;
        byte[] enc = pub.Encrypt(s_Data, 10, 250);
        // The output is whole 128-byte blocks, and the 250 input bytes need three of them, so each
        // block carries fewer than 125 plaintext bytes.
        Assert.Equal(3 * 128, enc.Length);
        Assert.Equal(s_Data.Skip(10).Take(250), s_Pair.Decrypt(enc, 0, enc.Length));

        // A length of 200 is not a multiple of 128 and fails as a security error. Offset 128 plus
        // length 384 overruns the buffer, and 100 plus 201 passes the 300-byte end, so both fail
        // as range errors.
        Assert.Throws<ASSecurityException>(() => s_Pair.Decrypt(enc, 0, 200));
        Assert.Throws<ArgumentOutOfRangeException>(() => s_Pair.Decrypt(enc, 128, enc.Length));
        Assert.Throws<ArgumentOutOfRangeException>(() => pub.Encrypt(s_Data, 100, 201));
    }

    [Fact]
    public void SignatureValidatesOnlyForTheSameDataAndKey()
    {
        RSAPubkey pub = s_Pair.PublicKey;
        byte[] sig = s_Pair.Sign(s_Data);
        Assert.True(pub.ValidateSignature(s_Data, sig));
        // The offset and count overloads sign and check only bytes 20 to 119, so flipping byte 50
        // breaks both signatures.
        byte[] part = s_Pair.Sign(s_Data, 20, 100);
        Assert.True(pub.ValidateSignature(s_Data, 20, 100, part));

        byte[] changed = (byte[])s_Data.Clone();
        changed[50] ^= 1;
        Assert.False(pub.ValidateSignature(changed, sig));
        Assert.False(pub.ValidateSignature(changed, 20, 100, part));
        Assert.False(s_Other.PublicKey.ValidateSignature(s_Data, sig));
    }

    [Fact]
    public void PackedKeysUnpackToEqualWorkingKeys()
    {
        RSAKeyPair pair = RSAKeyPair.Unpack(s_Pair.Pack());
        Assert.True(pair.Equals(s_Pair));
        Assert.True(RoundTrips(s_Pair.PublicKey, pair));

        byte[] pubBytes = s_Pair.PublicKey.GetBytes();
        Assert.Equal(pubBytes, s_Pair.PublicKey.Pack());
        RSAPubkey pub = RSAPubkey.Unpack(pubBytes, 0);
        Assert.True(pub.Equals(s_Pair));
        Assert.True(pub.ValidateSignature(s_Data, s_Pair.Sign(s_Data)));

        // Packed bytes record which kind of key they hold, so a public key's bytes are rejected
        // here; truncated or too-short input also throws ApplicationException.
        Exception wrongType = Assert.Throws<ApplicationException>(() => RSAKeyPair.Unpack(pubBytes));
        Assert.Equal("Packaged type is wrong", wrongType.Message);
        Assert.Throws<ApplicationException>(() => RSAPubkey.Unpack(pubBytes.Take(pubBytes.Length - 1).ToArray(), 0));
        Assert.Throws<ApplicationException>(() => RSAKeyPair.Unpack(s_Pair.Pack().Take(100).ToArray()));
        Assert.Throws<ApplicationException>(() => RSAKeyPair.Unpack(new byte[10]));
    }

    [Fact]
    public void PackAtAnOffsetLeavesTheBytesBeforeIt()
    {
        byte[] buf = Enumerable.Repeat((byte)0xAB, 2000).ToArray();
        // Pack writes from the offset and returns the count used, so the public key can follow at
        // 7 plus that count; a buffer of exactly that count is too small once written from offset
        // 1.
        int used = s_Pair.Pack(buf, 7);
        int pubPos = 7 + used;
        s_Pair.PublicKey.Pack(buf, pubPos);

        Assert.All(buf.Take(7), b => Assert.Equal(0xAB, b));
        Assert.True(new RSAKeyPair(buf, 7).Equals(s_Pair));
        Assert.True(RSAPubkey.Unpack(buf, pubPos).Equals(s_Pair));
        Assert.Throws<ApplicationException>(() => s_Pair.Pack(new byte[used], 1));
    }

    [Fact]
    public void SerializedKeysComeBackEqualAndWorking()
    {
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream stream = new MemoryStream();
        // Both objects go into one stream and are read back in the same order.
        formatter.Serialize(stream, s_Pair);
        formatter.Serialize(stream, s_Pair.PublicKey);
        stream.Position = 0;
        RSAKeyPair pair = (RSAKeyPair)formatter.Deserialize(stream);
        RSAPubkey pub = (RSAPubkey)formatter.Deserialize(stream);

        Assert.True(pair.Equals(s_Pair));
        Assert.True(RoundTrips(s_Pair.PublicKey, pair));
        Assert.True(pub.Equals(s_Pair));
        Assert.True(pub.ValidateSignature(s_Data, s_Pair.Sign(s_Data)));
    }

    [Fact]
    public void NamedContainersKeepTheKeyUntilDeleted()
    {
        // A random name keeps runs from sharing a container. Dispose(true) removes the stored key,
        // so a later open makes a new key, while a plain Dispose leaves the key for a later open.
        string name = "cyvitix-test-" + Guid.NewGuid().ToString("N");
        RSAKeyPair first = new RSAKeyPair(name);
        RSAPubkey firstKey = first.PublicKey;
        RSAKeyPair second = new RSAKeyPair(name);
        Assert.True(second.Equals(firstKey));
        first.Dispose(true);
        second.Dispose(true);
        RSAKeyPair fresh = new RSAKeyPair(name);
        Assert.False(fresh.Equals(firstKey));
        fresh.Dispose(true);

        string stored = "cyvitix-test-" + Guid.NewGuid().ToString("N");
        new RSAKeyPair(s_Pair.PrivateKeyParameters, stored).Dispose();
        RSAKeyPair opened = new RSAKeyPair(stored);
        Assert.True(opened.Equals(s_Pair));
        opened.Dispose(true);
    }

    [Fact]
    public void PublicKeyFromXmlEqualsThatKey()
    {
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
        RSAPubkey pub = new RSAPubkey(rsa.ToXmlString(false));
        Assert.True(pub.Equals(rsa.ExportParameters(false)));
        // The test expects ValidateSignature to accept an MD5 signature made by a separate
        // provider.
        Assert.True(pub.ValidateSignature(s_Data, rsa.SignData(s_Data, "MD5")));
        Assert.True(RoundTrips(pub, new RSAKeyPair(rsa.ExportParameters(true))));
    }

    [Fact]
    public void KeysCompareByModulusAcrossTypes()
    {
        RSAPubkey pub = s_Pair.PublicKey;
        RSAParameters parms = s_Pair.PublicKeyParameters;
        // Equality spans RSAKeyPair, RSAPubkey and RSAParameters with matching hash codes, while
        // another key or a string does not match.
        Assert.True(s_Pair.Equals(pub) && s_Pair.Equals(parms) && pub.Equals(parms) && pub.Equals(s_Pair));
        Assert.False(s_Pair.Equals(s_Other) || pub.Equals(s_Other.PublicKey) || pub.Equals(s_Other) || s_Pair.Equals("key"));
        Assert.Equal(s_Pair.GetHashCode(), pub.GetHashCode());
        Assert.Equal(pub.GetHashCode(), new RSAPubkey(parms).GetHashCode());
    }
}
