/*
 * Wraps an RSA public key so it can encrypt data and verify signatures, and stores it in two
 * separate byte formats. The key lives in m_Pubkey as exponent and modulus. A
 * RSACryptoServiceProvider is built from it on first use, unless the XML constructor already made
 * one. Dispose releases the provider and blocks further use. Encrypt splits input into fixed-size
 * plaintext blocks and joins the fixed-size ciphertext blocks. GetObjectData and the protected
 * constructor round-trip through .NET serialization with one-byte length prefixes, while Pack and
 * the byte-array constructor (reached through Unpack) round-trip a 16-byte header with four-byte
 * lengths.
 */
#region Using directives

using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization;

#endregion

namespace Cyvitix.Installer
{
    /// <summary>
    /// Thrown by RSAPubkey when a disposed instance is used or an encrypted block has an unexpected
    /// size.
    /// </summary>
    [Serializable()]
    public class ASSecurityException : ApplicationException
    {
        public ASSecurityException(string err) :
            base(err)
        {
        }
    }

    [Serializable()]
    public class RSAPubkey : IDisposable, ISerializable
    {
        #region Object World

        /// <summary>
        /// Written into every packed header and checked on unpack; a mismatch in this or i_TypeID
        /// rejects the data.
        /// </summary>
        private const uint i_AssemblyID = 100;
        private const ushort i_TypeID = 1;    // 1 for RSAPubkey
        /// <summary>
        /// Unpacking requires an exact match of the major version; the minor version is written but
        /// not checked.
        /// </summary>
        private const byte i_MajorVer = 1;
        private const byte i_MinorVer = 0;
        /// <summary>
        /// Marked NonSerialized because GetObjectData writes the exponent and modulus itself under
        /// the name "A".
        /// </summary>
        [NonSerialized]
        private RSAParameters m_Pubkey;
        /// <summary>
        /// Built lazily from m_Pubkey by Encrypt and ValidateSignature, so instances created from
        /// parameters or by deserialization start without it.
        /// </summary>
        [NonSerialized]
        private RSACryptoServiceProvider m_RSA = null;
        /// <summary>
        /// Scratch buffer for full plaintext blocks, shared between calls, which is why Encrypt
        /// locks while filling it.
        /// </summary>
        [NonSerialized]
        private byte[] m_TmpBuf = null;
        [NonSerialized]
        private bool b_Disposed = false;
        /// <summary>
        /// Stores the parameters as given; no provider is created until first use.
        /// </summary>
        public RSAPubkey(RSAParameters pubkey)
        {
            m_Pubkey = pubkey;
        }

        public RSAPubkey(string xmlKeyString)
        {
            m_RSA = new RSACryptoServiceProvider();
            m_RSA.FromXmlString(xmlKeyString);
            // Passing false exports only the public exponent and modulus, so any private parts in
            // the XML are not kept in m_Pubkey.
            m_Pubkey = m_RSA.ExportParameters(false);
            m_TmpBuf = new byte[Defs.ASYMMETRIC_UNENC_BLOCK_SIZE];
        }

        /// <summary>
        /// Reads the layout GetObjectData writes: a length byte and that many exponent bytes, then
        /// a length byte and the modulus bytes. A zero length byte means null and consumes only
        /// that byte.
        /// </summary>
        protected RSAPubkey(SerializationInfo info,
            StreamingContext context)
        {
            byte[] keydata = (byte[])info.GetValue("A", typeof(byte[]));

            byte[] store = null;
            int pos = 0;
            if (keydata[pos] > 0)
            {
                store = new byte[keydata[pos++]];
                Buffer.BlockCopy(keydata, pos, store, 0, store.Length);
                m_Pubkey.Exponent = store;
                pos += store.Length;
            }
            else
            {
                pos++;
                m_Pubkey.Exponent = null;
            }
            if (keydata[pos] > 0)
            {
                store = new byte[keydata[pos++]];
                Buffer.BlockCopy(keydata, pos, store, 0, store.Length);
                m_Pubkey.Modulus = store;
                pos += store.Length;
            }
            else
            {
                pos++;
                m_Pubkey.Modulus = null;
            }
        }

        /// <summary>
        /// Writes exponent and modulus with one-byte length prefixes. For a 3-byte exponent and
        /// 128-byte modulus the array is 2 + 3 + 128 = 133 bytes, laid out as
        /// [3][exponent][128][modulus]. A null part is written as a single 0 byte.
        /// </summary>
        public void GetObjectData(SerializationInfo info,
            StreamingContext context)
        {
            int bufSize = 2;    // length bytes for Exponent and Modulus arrays
            bufSize += (m_Pubkey.Exponent == null ? 0 : m_Pubkey.Exponent.Length);
            bufSize += (m_Pubkey.Modulus == null ? 0 : m_Pubkey.Modulus.Length);

            int pos = 0;
            byte[] ba = new byte[bufSize];
            if (m_Pubkey.Exponent != null)
            {
                ba[pos++] = (byte)m_Pubkey.Exponent.Length;
                Buffer.BlockCopy(m_Pubkey.Exponent, 0, ba, pos, m_Pubkey.Exponent.Length);
                pos += m_Pubkey.Exponent.Length;
            }
            else
                ba[pos++] = 0;
            if (m_Pubkey.Modulus != null)
            {
                ba[pos++] = (byte)m_Pubkey.Modulus.Length;
                Buffer.BlockCopy(m_Pubkey.Modulus, 0, ba, pos, m_Pubkey.Modulus.Length);
                pos += m_Pubkey.Modulus.Length;
            }
            else
                ba[pos++] = 0;

            info.AddValue("A", ba);
        }

        /// <summary>
        /// Encrypts data from startpos for len bytes, block by block with PKCS#1 v1.5 padding (the
        /// false argument). It returns only the concatenated ciphertext blocks, with no header or
        /// length. A len of zero gives an empty array.
        /// </summary>
        public byte[] Encrypt(byte[] data, int startpos, int len)
        {
            if (b_Disposed)
                throw new ASSecurityException(
                    "this instance of RSAPubkey is disposed and cannot be reused");

            if ((startpos < 0) || (len < 0) || (startpos + len > data.Length))
                throw new ArgumentOutOfRangeException(
                    "startpos and len do not specify a valid range in the input data buffer");

            // Instances built from RSAParameters or by deserialization have no provider yet, so
            // one is created here from the stored key.
            if (m_RSA == null)
            {
                m_RSA =
                    new RSACryptoServiceProvider();
                m_RSA.ImportParameters(
                    RSAKeyPair.CloneRSAParams(m_Pubkey));
                m_TmpBuf = new byte[Defs.ASYMMETRIC_UNENC_BLOCK_SIZE];
            }


            // Rounds up to whole blocks: for a len of two and a half plaintext blocks, the
            // division gives 2 and the remainder adds 1, so three ciphertext blocks are allocated.
            int encBlkCount = len / Defs.ASYMMETRIC_UNENC_BLOCK_SIZE;
            if (len % Defs.ASYMMETRIC_UNENC_BLOCK_SIZE > 0)
                encBlkCount++;

            int encSize = encBlkCount * Defs.ASYMMETRIC_BLOCK_SIZE;
            byte[] encData = new byte[encSize];
            int offset = 0;
            byte[] lastenc = null;
            byte[] remainder = null;
            // The lock covers the loop that reuses the shared m_TmpBuf.
            lock (this)
            {
                while (len >= Defs.ASYMMETRIC_UNENC_BLOCK_SIZE)
                {
                    Buffer.BlockCopy(data, startpos, m_TmpBuf, 0,
                        Defs.ASYMMETRIC_UNENC_BLOCK_SIZE);
                    startpos += Defs.ASYMMETRIC_UNENC_BLOCK_SIZE;
                    len -= Defs.ASYMMETRIC_UNENC_BLOCK_SIZE;
                    lastenc = m_RSA.Encrypt(m_TmpBuf, false);
                    // Each block must fill exactly one ciphertext slot, or the offsets into
                    // encData would stop lining up.
                    if (lastenc.Length != Defs.ASYMMETRIC_BLOCK_SIZE)
                        throw new ASSecurityException(
                            "Bug check failed - encrypted block size different from that expected");
                    Buffer.BlockCopy(lastenc, 0, encData, offset,
                        Defs.ASYMMETRIC_BLOCK_SIZE);
                    offset += Defs.ASYMMETRIC_BLOCK_SIZE;
                }
            }
            if (len > 0)
            {
                // A short final block gets its own buffer of exactly len bytes; encrypting
                // m_TmpBuf here would also encrypt leftover bytes from the previous block.
                remainder = new byte[len];
                Buffer.BlockCopy(data, startpos, remainder, 0, len);
                lastenc = m_RSA.Encrypt(remainder, false);
                if (lastenc.Length != Defs.ASYMMETRIC_BLOCK_SIZE)
                    throw new ASSecurityException(
                        "Bug check failed - encrypted block size different from that expected");
                Buffer.BlockCopy(lastenc, 0, encData, offset,
                    Defs.ASYMMETRIC_BLOCK_SIZE);
            }

            return encData;
        }

        /// <summary>
        /// Checks signature against an MD5 hash of all of data using the public key, returning
        /// false on mismatch.
        /// </summary>
        public bool ValidateSignature(byte[] data, byte[] signature)
        {
            if (b_Disposed)
                throw new ASSecurityException(
                    "this instance of RSAPubkey is disposed and cannot be reused");

            if (m_RSA == null)
            {
                m_RSA =
                    new RSACryptoServiceProvider();
                m_RSA.ImportParameters(
                    RSAKeyPair.CloneRSAParams(m_Pubkey));
                m_TmpBuf = new byte[Defs.ASYMMETRIC_UNENC_BLOCK_SIZE];
            }


            return m_RSA.VerifyData(data, "MD5", signature);
        }

        public bool ValidateSignature(byte[] data, int startpos, int len, byte[] signature)
        {
            if (b_Disposed)
                throw new ASSecurityException(
                    "this instance of RSAPubkey is disposed and cannot be reused");

            if (m_RSA == null)
            {
                m_RSA =
                    new RSACryptoServiceProvider();
                m_RSA.ImportParameters(
                    RSAKeyPair.CloneRSAParams(m_Pubkey));
                m_TmpBuf = new byte[Defs.ASYMMETRIC_UNENC_BLOCK_SIZE];
            }

            // Copies the requested range into its own array because the VerifyData overload used
            // here takes a whole array; an invalid range makes Buffer.BlockCopy throw.
            byte[] tmpBuf = new byte[len];
            Buffer.BlockCopy(data, startpos, tmpBuf, 0, len);
            return m_RSA.VerifyData(tmpBuf, "MD5", signature);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the stored parameters, which stay readable after Dispose.
        /// </summary>
        public RSAParameters Key
        {
            get
            {
                return m_Pubkey;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clears the provider and sets the flag that makes Encrypt and both ValidateSignature
        /// overloads throw ASSecurityException; a second call only sets the flag again.
        /// </summary>
        public void Dispose()
        {
            if (m_RSA != null)
            {
                m_RSA.Clear();
                m_RSA = null;
            }
            b_Disposed = true;
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Compares only the moduli, byte by byte, and accepts an RSAKeyPair, another RSAPubkey or
        /// bare RSAParameters. The exponent is ignored, and a null modulus on either side or any
        /// other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            byte[] mymod = m_Pubkey.Modulus;
            byte[] theirmod = null;
            if (obj is RSAKeyPair)
                theirmod = ((RSAKeyPair)obj).PublicKeyParameters.Modulus;
            else if (obj is RSAPubkey)
                theirmod = ((RSAPubkey)obj).Key.Modulus;
            else if (obj is RSAParameters)
                theirmod = ((RSAParameters)obj).Modulus;
            if ((mymod != null) && (theirmod != null))
            {
                int iSize = mymod.Length;
                if (iSize == theirmod.Length)
                {
                    for (int i = 0; i < iSize; i++)
                        if (mymod[i] != theirmod[i])
                            return false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches Equals because it also depends only on the modulus. Bytes past the last multiple
        /// of four are dropped: a 130-byte modulus is cut to 128, and its 32 four-byte integers are
        /// XORed together.
        /// </summary>
        public override int GetHashCode()
        {
            // XOR every 4 bytes together as an integer
            byte[] mymod = m_Pubkey.Modulus;
            int iSize = mymod.Length;
            if (iSize % 4 != 0)
                iSize -= (iSize % 4);
            int hash = 0;
            for (int i = 0; i < iSize; i += 4)
            {
                hash ^= BitConverter.ToInt32(mymod, i);
            }
            return hash;
        }

        #endregion

        #region Public serialization functionality

        /// <summary>
        /// Returns only byte array
        /// </summary>
        public byte[] GetBytes()
        {
            // A null buffer makes Pack allocate an array of exactly the packed size.
            byte[] buf = null;
            Pack(ref buf, 0);
            return buf;
        }

        /// <summary>
        /// Writes into a caller-supplied buffer at pos and returns the number of bytes written; it
        /// throws if fewer than that many bytes remain after pos.
        /// </summary>
        public int Pack(byte[] buf, int pos)
        {
            return Pack(ref buf, pos);
        }

        /// <summary>
        /// Gives the same result as GetBytes: a new array holding exactly the packed form.
        /// </summary>
        public byte[] Pack()
        {
            byte[] buf = null;
            Pack(ref buf, 0);
            return buf;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Layout: 4-byte total length, "ASER", 4-byte assembly ID, 2-byte type ID, major and minor
        /// version bytes, then a 4-byte length and bytes for the exponent, then the same for the
        /// modulus. For a 3-byte exponent and 128-byte modulus the total is 16 + 4 + 3 + 4 + 128 =
        /// 155, which is both written first and returned.
        /// </summary>
        private int Pack(ref byte[] buf, int pos)
        {
            byte[] header = Encoding.ASCII.GetBytes("ASER");
            byte[] exponent = m_Pubkey.Exponent;
            byte[] modulus = m_Pubkey.Modulus;
            int iRequired = 16;       // 4 for total length + 12 for header
            iRequired += 4;
            iRequired += (exponent == null ? 0 : exponent.Length);
            iRequired += 4;
            iRequired += (modulus == null ? 0 : modulus.Length);
            // GetBytes and Pack() pass null with pos 0, and this allocates exactly iRequired
            // bytes.
            if (buf == null)
            {
                buf = new byte[iRequired];
            }
            else if (buf.Length < iRequired + pos)
                throw new ApplicationException(
                        "Insufficient space in provided buffer to pack");
            // BitConverter uses the machine's byte order, and the byte-array constructor reads
            // these fields back with BitConverter the same way.
            Buffer.BlockCopy(BitConverter.GetBytes(iRequired),
                0, buf, pos, 4);
            Buffer.BlockCopy(header, 0, buf, pos + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(i_AssemblyID),
                0, buf, pos + 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(i_TypeID),
                0, buf, pos + 12, 2);
            buf[pos + 14] = i_MajorVer;
            buf[pos + 15] = i_MinorVer;
            int myLoc = pos + 16;
            int size = 0;
            byte[] empty = new byte[4];
            // A null part is stored as a zero length with no bytes; a zero-length array packs the
            // same way and unpacks as null.
            if (exponent == null)
            {
                Buffer.BlockCopy(empty, 0, buf, myLoc, 4);
                myLoc += 4;
            }
            else
            {
                size = exponent.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(size),
                    0, buf, myLoc, 4);
                myLoc += 4;
                Buffer.BlockCopy(exponent, 0, buf, myLoc, size);
                myLoc += size;
            }
            if (modulus == null)
            {
                Buffer.BlockCopy(empty, 0, buf, myLoc, 4);
                myLoc += 4;
            }
            else
            {
                size = modulus.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(size),
                    0, buf, myLoc, 4);
                myLoc += 4;
                Buffer.BlockCopy(modulus, 0, buf, myLoc, size);
                myLoc += size;
            }
            return iRequired;
        }




        /// <summary>
        /// Reads a key packed by Pack, starting at iStartPos.
        /// </summary>
        public static RSAPubkey Unpack(byte[] ba, int iStartPos)
        {
            return new RSAPubkey(ba, iStartPos);
        }

        public RSAPubkey(byte[] serdata, int pos)
        {
            // The header takes 16 bytes
            int startpos = pos;
            // At least the 16-byte header must remain before any field is read.
            if ((serdata.Length - pos) < 16)
            {
                throw new ApplicationException("Corrupt packed data");
            }
            int serlen = BitConverter.ToInt32(serdata, pos); pos += 4;
            string header = Encoding.ASCII.GetString(serdata, pos, 4);
            pos += 4;
            uint assemblyID = BitConverter.ToUInt32(serdata, pos); pos += 4;
            ushort typeID = BitConverter.ToUInt16(serdata, pos); pos += 2;
            byte major = serdata[pos++]; byte minor = serdata[pos++];
            // Only the assembly and type IDs and the major version decide acceptance, so a
            // different minor version is accepted.
            if ((assemblyID != i_AssemblyID) || (typeID != i_TypeID))
                throw new ApplicationException("Packaged type is wrong");
            if (major != i_MajorVer)
                throw new ApplicationException("Incompatible package version");
            // The total length from the header must fit within serdata, counting from the start
            // position.
            if ((startpos + serlen) > serdata.Length)
                throw new ApplicationException(
                    "Out of data while unpacking");

            int param_len = BitConverter.ToInt32(serdata, pos);
            pos += 4;
            // A zero length restores null, matching how Pack writes a null part.
            if (param_len > 0)
            {
                m_Pubkey.Exponent = new byte[param_len];
                Buffer.BlockCopy(serdata, pos, m_Pubkey.Exponent,
                    0, param_len);
                pos += param_len;
            }
            else
                m_Pubkey.Exponent = null;
            param_len = BitConverter.ToInt32(serdata, pos);
            pos += 4;
            if (param_len > 0)
            {
                m_Pubkey.Modulus = new byte[param_len];
                Buffer.BlockCopy(serdata, pos, m_Pubkey.Modulus,
                    0, param_len);
                pos += param_len;
            }
            else
                m_Pubkey.Modulus = null;
        }

        #endregion
    }
}
