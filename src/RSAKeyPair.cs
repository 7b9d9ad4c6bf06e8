/*
 * Holds an RSA key pair in an RSACryptoServiceProvider and uses its private half to decrypt
 * block-split data and sign data, while exposing the public half. Keys come from fresh generation,
 * a machine key container, supplied RSAParameters, .NET serialization, or a custom packed byte
 * layout. The serialization constructor and GetObjectData must agree on field order and length
 * prefixes, and so must Pack and the unpacking constructor. Every operation first checks m_RSA,
 * which Dispose sets to null, so a disposed instance throws ASSecurityException instead of
 * working.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace Cyvitix.Installer
{
#region class RSAKeyPair

	/// <summary>
	/// Wraps one private/public RSA key pair; the provider in m_RSA is the only key state, and the
	/// Defs constants fix key and block sizes for every instance.
	/// </summary>
	[Serializable()]
	public class RSAKeyPair : IDisposable, ISerializable
	{
		/// <summary>
		/// Builds a deep copy in which every non-null parameter array gets a fresh array of the
		/// same length, so the returned struct shares no arrays with p; null fields stay null
		/// because a new RSAParameters starts with all fields null.
		/// </summary>
		internal static RSAParameters CloneRSAParams(RSAParameters p)
		{
			RSAParameters theclone = new RSAParameters();
			// Reused as the length of whichever field is being copied; each branch sets it before
			// use.
			int len = 0;

			if (p.D != null)
			{
				len = p.D.Length;
				theclone.D = new byte[len];
				Buffer.BlockCopy(p.D, 0, theclone.D, 0, len);
			}
			if (p.DP != null)
			{
				len = p.DP.Length;
				theclone.DP = new byte[len];
				Buffer.BlockCopy(p.DP, 0, theclone.DP, 0, len);
			}
			if (p.DQ != null)
			{
				len = p.DQ.Length;
				theclone.DQ = new byte[len];
				Buffer.BlockCopy(p.DQ, 0, theclone.DQ, 0, len);
			}
			if (p.Exponent != null)
			{
				len = p.Exponent.Length;
				theclone.Exponent = new byte[len];
				Buffer.BlockCopy(p.Exponent, 0, theclone.Exponent, 0, len);
			}
			if (p.InverseQ != null)
			{
				len = p.InverseQ.Length;
				theclone.InverseQ = new byte[len];
				Buffer.BlockCopy(p.InverseQ, 0, theclone.InverseQ, 0, len);
			}
			if (p.Modulus != null)
			{
				len = p.Modulus.Length;
				theclone.Modulus = new byte[len];
				Buffer.BlockCopy(p.Modulus, 0, theclone.Modulus, 0, len);
			}
			if (p.P != null)
			{
				len = p.P.Length;
				theclone.P = new byte[len];
				Buffer.BlockCopy(p.P, 0, theclone.P, 0, len);
			}
			if (p.Q != null)
			{
				len = p.Q.Length;
				theclone.Q = new byte[len];
				Buffer.BlockCopy(p.Q, 0, theclone.Q, 0, len);
			}
			return theclone;
		}

		/// <summary>
		/// Every provider this class creates with an explicit size uses this value, so keys created
		/// by different constructors match in size.
		/// </summary>
		public static int KeySize
		{
			get {return Defs.ASYMMETRIC_KEY_SIZE;}
		}

		/// <summary>
		/// Null after Dispose; every public member tests it before touching the key.
		/// </summary>
		[NonSerialized]
		private RSACryptoServiceProvider m_RSA = null;

		/// <summary>
		/// Holds one ciphertext block for Decrypt; the instance is locked while it is filled and
		/// read because calls share it.
		/// </summary>
		[NonSerialized]
		private byte[] m_TmpBuf = new byte[Defs.ASYMMETRIC_BLOCK_SIZE];

		/// <summary>
		/// Written into the 16-byte header by Pack and compared by the unpacking constructor to
		/// reject data of another type or major version.
		/// </summary>
		private const uint i_AssemblyID = 100;
		private const ushort i_TypeID = 2;
		private const byte i_MajorVer = 1;
		private const byte i_MinorVer = 0;

		/// <summary>
		/// Generates a new key of KeySize that is not kept in any key container once the provider
		/// is cleared.
		/// </summary>
		public RSAKeyPair()
		{
            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
            m_RSA.PersistKeyInCsp = false;
		}

		/// <summary>
		/// Opens or creates the key in the named container of the machine key store and leaves
		/// PersistKeyInCsp at the provider's own setting.
		/// </summary>
		public RSAKeyPair(string keyContainerName)
		{
			CspParameters cspp = new CspParameters();
			cspp.Flags = CspProviderFlags.UseMachineKeyStore;
			cspp.KeyContainerName = keyContainerName;

			m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize, cspp);
		}

		/// <summary>
		/// A null Q is taken to mean only public parameters were given, which is rejected; the
		/// import works on a clone, so the caller's arrays are not shared with the imported struct.
		/// </summary>
		public RSAKeyPair(RSAParameters keys)
		{
			if (keys.Q == null)
				throw new ASSecurityException("the provided key pair does not contain the private key");
            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
            m_RSA.ImportParameters(CloneRSAParams(keys));
            m_RSA.PersistKeyInCsp = false;
		}

		/// <summary>
		/// Like the RSAParameters constructor, but imports into the named machine-store container.
		/// </summary>
		public RSAKeyPair(RSAParameters keys, string keyContainerName)
		{
			if (keys.Q == null)
				throw new ASSecurityException("the provided key pair does not contain the private key");

			CspParameters cspp = new CspParameters();
			cspp.Flags = CspProviderFlags.UseMachineKeyStore;
			cspp.KeyContainerName = keyContainerName;

			m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize, cspp);
            m_RSA.ImportParameters(CloneRSAParams(keys));
            // Keeps the imported key stored in the container; Dispose(true) turns this off so
            // Clear can delete it.
            m_RSA.PersistKeyInCsp = true;
		}

		/// <summary>
		/// Rebuilds the key from value "A" written by GetObjectData: eight fields, each a one-byte
		/// length followed by that many bytes, where a zero length byte means null. For example, a
		/// three-byte exponent appears as 3 followed by its three bytes, and i moves 4 ahead.
		/// </summary>
		protected RSAKeyPair(SerializationInfo info, StreamingContext context)
		{
			RSAParameters keys = new RSAParameters();

			byte[] inkey = (byte[])info.GetValue("A", typeof(byte[]));
		    byte[] tmp = null;
			int i = 0;

			// Fields are read in the order Exponent, Modulus, D, DP, DQ, InverseQ, P, Q, which is
			// the order GetObjectData writes them.
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.Exponent = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.Exponent = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.Modulus = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.Modulus = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.D = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.D = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.DP = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.DP = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.DQ = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.DQ = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.InverseQ = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.InverseQ = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.P = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.P = null;
			}
			if (inkey[i] > 0)
			{
				tmp = new byte[inkey[i++]];
				Buffer.BlockCopy(inkey, i, tmp, 0, tmp.Length);
				keys.Q = tmp;
				i += tmp.Length;
			}
			else
			{
				i++;
				keys.Q = null;
			}

			// Uses the provider's default size rather than KeySize; the imported parameters set
			// the actual key.
			m_RSA = new RSACryptoServiceProvider();
			m_RSA.ImportParameters(keys);
		}

		/// <summary>
		/// Exports all parameters, including the private ones, and stores them as one byte array
		/// under the name "A" in the layout the serialization constructor reads.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (m_RSA == null)
				throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");

			RSAParameters keys = m_RSA.ExportParameters(true);

			// One length byte for each of the eight fields, plus the bytes of every non-null
			// field.
			int size = 8;
			size += (keys.Exponent == null ? 0 : keys.Exponent.Length);
			size += (keys.Modulus == null ? 0 : keys.Modulus.Length);
			size += (keys.D == null ? 0 : keys.D.Length);
			size += (keys.DP == null ? 0 : keys.DP.Length);
			size += (keys.DQ == null ? 0 : keys.DQ.Length);
			size += (keys.InverseQ == null ? 0 : keys.InverseQ.Length);
			size += (keys.P == null ? 0 : keys.P.Length);
			size += (keys.Q == null ? 0 : keys.Q.Length);

			int i = 0;
			byte[] outkey = new byte[size];

			if (keys.Exponent != null)
			{
				// The length is stored as one byte ahead of the field's bytes; a null field is
				// written as a lone zero.
				outkey[i++] = (byte)keys.Exponent.Length;
                Buffer.BlockCopy(keys.Exponent, 0, outkey, i, keys.Exponent.Length);
				i += keys.Exponent.Length;
			}
			else outkey[i++] = 0;	

			if (keys.Modulus != null)
			{
				outkey[i++] = (byte)keys.Modulus.Length;
                Buffer.BlockCopy(keys.Modulus, 0, outkey, i, keys.Modulus.Length);
				i += keys.Modulus.Length;
			}
			else outkey[i++] = 0;

			if (keys.D != null)
			{
				outkey[i++] = (byte)keys.D.Length;
                Buffer.BlockCopy(keys.D, 0, outkey, i, keys.D.Length);
				i += keys.D.Length;
			}
			else outkey[i++] = 0;

			if (keys.DP != null)
			{
				outkey[i++] = (byte)keys.DP.Length;
                Buffer.BlockCopy(keys.DP, 0, outkey, i, keys.DP.Length);
				i += keys.DP.Length;
			}
			else outkey[i++] = 0;

			if (keys.DQ != null)
			{
				outkey[i++] = (byte)keys.DQ.Length;
                Buffer.BlockCopy(keys.DQ, 0, outkey, i, keys.DQ.Length);
				i += keys.DQ.Length;
			}
			else outkey[i++] = 0;

			if (keys.InverseQ != null)
			{
				outkey[i++] = (byte)keys.InverseQ.Length;
                Buffer.BlockCopy(keys.InverseQ, 0, outkey, i, keys.InverseQ.Length);
				i += keys.InverseQ.Length;
			}
			else outkey[i++] = 0;

			if (keys.P != null)
			{
				outkey[i++] = (byte)keys.P.Length;
                Buffer.BlockCopy(keys.P, 0, outkey, i, keys.P.Length);
				i += keys.P.Length;
			}
			else outkey[i++] = 0;

			if (keys.Q != null)
			{
				outkey[i++] = (byte)keys.Q.Length;
                Buffer.BlockCopy(keys.Q, 0, outkey, i, keys.Q.Length);
				i += keys.Q.Length;
			}
			else outkey[i++] = 0;

			info.AddValue("A",outkey);
		}

		/// <summary>
		/// Decrypts a range that must be a whole number of ciphertext blocks. Each block except the
		/// last must decrypt to exactly ASYMMETRIC_UNENC_BLOCK_SIZE bytes, and the last may decrypt
		/// to fewer. The plaintexts are joined in input order.
		/// </summary>
		public byte[] Decrypt(byte[] data, int startpos, int len)
		{
			if (m_RSA == null)
				throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
			if ((startpos < 0) || (len <= 0) || (startpos+len > data.Length))
				throw new ArgumentOutOfRangeException("startpos and len do not specify a valid range in the input data buffer");
			if ((len % Defs.ASYMMETRIC_BLOCK_SIZE) != 0)
				throw new ASSecurityException("The length of data to decrypt is not a multiple of the Assymetric block size!");

            // Counts the blocks before the last one; for a len of three blocks, blocks is 2 and
            // epos points at the third block.
            int blocks = (len / Defs.ASYMMETRIC_BLOCK_SIZE) - 1;

            // the lastblock may be a partial block
            int epos = startpos + (Defs.ASYMMETRIC_BLOCK_SIZE * blocks);
            byte[] lastblock = null;

			byte[] ret = null;
			int iRetPos = 0;

			// Locks the instance because m_TmpBuf is shared by concurrent calls on the same
			// instance.
			lock(this) {

                // decrypt the final block first
                Buffer.BlockCopy(data, epos, m_TmpBuf, 0, Defs.ASYMMETRIC_BLOCK_SIZE);
                // The last block is decrypted first so its plaintext length is known before ret is
                // allocated.
                lastblock = m_RSA.Decrypt(m_TmpBuf, false);

				// With blocks 2 and a last block that decrypts to 5 bytes, ret holds 2 full
				// unencrypted blocks plus 5 bytes.
				int unblocksize = blocks * Defs.ASYMMETRIC_UNENC_BLOCK_SIZE + (lastblock == null ? 0 : lastblock.Length);
				ret = new byte[unblocksize];

				// skip the last block, which may not of the right size
				len -= Defs.ASYMMETRIC_BLOCK_SIZE;

                // decrypt all the normal blocks
                while (len >= Defs.ASYMMETRIC_BLOCK_SIZE)
                {
                    // Walks forward from the original startpos; len was reduced by one block, so
                    // the loop stops before the last block.
                    Buffer.BlockCopy(data, startpos, m_TmpBuf, 0, Defs.ASYMMETRIC_BLOCK_SIZE);
                    startpos += Defs.ASYMMETRIC_BLOCK_SIZE;
                    len -= Defs.ASYMMETRIC_BLOCK_SIZE;
                    byte[] decr = m_RSA.Decrypt(m_TmpBuf, false);

                    // A short plaintext here would misplace every later byte in ret, so a
                    // full-size result is required.
                    if (decr.Length != Defs.ASYMMETRIC_UNENC_BLOCK_SIZE)
                        throw new ASSecurityException("Bug check failed - decrypted block size different from that expected");

                    Buffer.BlockCopy(decr, 0, ret, iRetPos, Defs.ASYMMETRIC_UNENC_BLOCK_SIZE);
                    iRetPos += Defs.ASYMMETRIC_UNENC_BLOCK_SIZE;
                }       
			}
            // The last block's plaintext fills the tail of ret that was reserved when ret was
            // sized.
            if (lastblock != null)
                Buffer.BlockCopy(lastblock, 0, ret, iRetPos, lastblock.Length);

			return ret;
		}			

		/// <summary>
		/// Hashes the whole array with MD5 and signs the digest with the private key, so a verifier
		/// must use the same hash.
		/// </summary>
		public byte[] Sign(byte[] data)
		{
			if (m_RSA == null)
				throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
			return m_RSA.SignData(data, "MD5");
		}

         /// <summary>
         /// Signs only len bytes starting at startpos, again with an MD5 digest.
         /// </summary>
         public byte[] Sign(byte[] data, int startpos, int len)
        {
            if (m_RSA == null)
                throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
            return m_RSA.SignData(data, startpos,len, "MD5");
        }

        /// <summary>
        /// Returns a new RSAPubkey built from only the public parameters.
        /// </summary>
        public RSAPubkey PublicKey
        {
            get
            {
                if (m_RSA == null)
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
                return new RSAPubkey(m_RSA.ExportParameters(false));
            }
        }

		public RSAParameters PublicKeyParameters
		{
			get
			{
				if (m_RSA == null)
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
				return m_RSA.ExportParameters(false);
			}
		}

        /// <summary>
        /// Includes the private fields; Pack relies on this property to get everything it writes.
        /// </summary>
        public RSAParameters PrivateKeyParameters
		{
			get
			{
				if (m_RSA == null)
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
				return m_RSA.ExportParameters(true);
			}
		}

		/// <summary>
		/// Keeps a container-stored key in its container; only the provider object is released.
		/// </summary>
		public void Dispose()
		{
			Dispose(false);
		}

		/// <summary>
		/// Clearing with PersistKeyInCsp set to false also removes the key from its container, so
		/// bDeleteInCsp true deletes a stored key. Later calls do nothing because m_RSA is already
		/// null.
		/// </summary>
		public void Dispose(bool bDeleteInCsp)
		{
			if (m_RSA != null)
			{
				if (bDeleteInCsp)
					m_RSA.PersistKeyInCsp = false;
                m_RSA.Clear();
                m_RSA = null;
			}
		}

		/// <summary>
		/// Two keys are equal when their moduli match byte for byte; a disposed instance is never
		/// equal to anything.
		/// </summary>
		public override bool Equals(object obj)
		{
            if (m_RSA == null)
                return false;

            // compare the public key modulus of this instance with that of an RSAKeyPair, an RSAPubkey or plain RSAParameters
            byte[] thismod = m_RSA.ExportParameters(false).Modulus;

            byte[] otherkey = null;
            // Accepts another key pair, an RSAPubkey or raw parameters; any other type leaves
            // otherkey null and gives false. A disposed RSAKeyPair argument throws from
            // PublicKeyParameters.
            if (obj is RSAKeyPair)
                otherkey = ((RSAKeyPair)obj).PublicKeyParameters.Modulus;
            else if (obj is RSAPubkey)
                otherkey = ((RSAPubkey)obj).Key.Modulus;
            else if (obj is RSAParameters)
                otherkey = ((RSAParameters)obj).Modulus;

            // Moduli of different lengths, or a missing modulus on either side, give false.
            if (thismod != null && otherkey != null)
            {
                // if they are the same then the length should be the same
                int len = thismod.Length;
                if (len == otherkey.Length)
                {
                    // check for a one byte mismatch
                    for (int i=0; i< len; i++)
                        if (thismod[i] != otherkey[i])
                            return false;

                    return true;
                }
            }
            return false;
		}

		/// <summary>
		/// XORs the modulus as 32-bit words, so it depends on the same value Equals compares; a
		/// disposed instance or missing modulus hashes to 0.
		/// </summary>
		public override int GetHashCode()
		{
            if (m_RSA == null)
                return 0;

            byte[] mod = m_RSA.ExportParameters(true).Modulus;
            if (mod == null)
                return 0;

			// Trailing bytes that do not fill a word are ignored; a 130-byte modulus uses only its
			// first 128 bytes, which are 32 words.
			int size = mod.Length;
			if (size % 4 != 0)
				size -= ( size % 4);

			int result = 0;
            for (int i=0; i < size ; i+=4)
            {
                result ^= BitConverter.ToInt32(mod, i);
            }
			return result;
		}
	

/// <summary>
/// Writes a 16-byte header and then each parameter as a 4-byte length and its bytes, in the order
/// D, DP, DQ, Exponent, InverseQ, Modulus, P, Q. Integers use BitConverter's byte order. Returns
/// the total byte count.
/// </summary>
private int Pack(ref byte[] buf, int pos)
{
	RSAParameters k = PrivateKeyParameters;
	byte[] asig = Encoding.ASCII.GetBytes("ASER");
			
	// Header plus eight 4-byte length prefixes plus the field bytes; for example, fields totalling
	// 600 bytes give 16 + 32 + 600 = 648.
	int cnt = 16;
	cnt += 4*8;
	cnt += (k.D == null ? 0 : k.D.Length);
	cnt += (k.DP == null ? 0 : k.DP.Length);
	cnt += (k.DQ == null ? 0 : k.DQ.Length);
	cnt += (k.Exponent == null ? 0 : k.Exponent.Length);
	cnt += (k.InverseQ == null ? 0 : k.InverseQ.Length);
	cnt += (k.Modulus == null ? 0 : k.Modulus.Length);
	cnt += (k.P == null ? 0 : k.P.Length);
	cnt += (k.Q == null ? 0 : k.Q.Length);
	
	// A null buffer is allocated at exactly cnt bytes; a supplied buffer must have cnt bytes free
	// after pos.
	if (buf == null)
		buf = new byte[cnt];
	else if (buf.Length < cnt + pos)
		throw new System.ApplicationException("Insufficient space in provided buffer to pack");

	// Header layout: total count, four ASCII signature bytes, assembly ID, two-byte type ID, major
	// version, minor version.
	Buffer.BlockCopy(BitConverter.GetBytes(cnt), 0, buf, pos, 4);
	Buffer.BlockCopy(asig, 0, buf, pos + 4, 4);
	Buffer.BlockCopy(BitConverter.GetBytes(i_AssemblyID), 0, buf, pos + 8, 4);
	Buffer.BlockCopy(BitConverter.GetBytes(i_TypeID), 0, buf, pos + 12, 2);
	buf[pos + 14] = i_MajorVer;
	buf[pos + 15] = i_MinorVer;
		
	int cp = pos + 16;
	int len = 0;

	// A null field is written as a zero length with no data bytes after it.
	byte[] zerolen = new byte[4]{0,0,0,0};
	if (k.D == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.D.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.D, 0, buf, cp, len);
		cp += len;
	}

	if (k.DP == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.DP.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.DP, 0, buf, cp, len);
		cp += len;
	}

	if (k.DQ == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.DQ.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.DQ, 0, buf, cp, len);
		cp += len;
	}

	if (k.Exponent == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.Exponent.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.Exponent, 0, buf, cp, len);
		cp += len;
	}

	if (k.InverseQ == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.InverseQ.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.InverseQ, 0, buf, cp, len);
		cp += len;
	}

	if (k.Modulus == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.Modulus.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.Modulus, 0, buf, cp, len);
		cp += len;
	}

	if (k.P == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.P.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.P, 0, buf, cp, len);
		cp += len;
	}

	if (k.Q == null)
	{
		Buffer.BlockCopy(zerolen,0, buf, cp, 4);
		cp += 4;
	}
	else
	{
		len = k.Q.Length;
		Buffer.BlockCopy(BitConverter.GetBytes(len), 0, buf, cp, 4);
		cp += 4;
		Buffer.BlockCopy(k.Q, 0, buf, cp, len);
		cp += len;
	}

	// The count also sits in the header, so the reader can check that the data is complete before
	// parsing it.
	return cnt;
}

/// <summary>
/// Writes into the caller's buffer at pos and returns how many bytes were used.
/// </summary>
public int Pack(byte[] buf, int pos)
{
	return Pack(ref buf, pos);
}

/// <summary>
/// Lets the private Pack allocate a buffer of exactly the needed size and returns it.
/// </summary>
public byte[] Pack()
{
	byte[] b = null;
	Pack(ref b, 0);
	return b;
}

/// <summary>
/// Reads a packed key that starts at offset 0.
/// </summary>
public static RSAKeyPair Unpack(byte[] ba)
{
	return new RSAKeyPair(ba, 0);
}

/// <summary>
/// Reads data written by Pack starting at pos; it needs at least a full header and then the whole
/// declared count before any field is parsed.
/// </summary>
public RSAKeyPair(byte[] serdata, int pos)
{
	int startpos = pos;

	if (serdata.Length - pos < 16)
		throw new System.ApplicationException("Corrupt packed data");
	int cnt = BitConverter.ToInt32(serdata, pos);
	pos += 4;
	string asig = System.Text.Encoding.ASCII.GetString(serdata, pos, 4);
	pos += 4;
	uint aid = BitConverter.ToUInt32(serdata, pos);
	pos += 4;
	ushort tid = BitConverter.ToUInt16(serdata, pos);
	pos += 2;
	byte majv = serdata[pos++];
	byte minv = serdata[pos++];
	// Rejects data whose assembly ID or type ID differs from the constants Pack writes.
	if ((aid != i_AssemblyID) || (tid != i_TypeID))  
				throw new System.ApplicationException("Packaged type is wrong");
	// Only the major version must match, so a different minor version is accepted.
	if (majv != i_MajorVer)  
				throw new System.ApplicationException("Incompatible package version");

	RSAParameters k = new RSAParameters();
	int newpos = pos;
	// The count from the header must fit in the buffer from startpos on, or parsing stops with an
	// exception.
	if (serdata.Length >= (startpos + cnt))
	{
		int len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		// A zero length means the field was null when packed, so it is restored as null.
		if (len > 0)
		{
			k.D = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.D, 0, len);
			newpos += len;
		}
		else k.D = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.DP = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.DP, 0, len);
			newpos += len;
		}
		else k.DP = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.DQ = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.DQ, 0, len);
			newpos += len;
		}
		else k.DQ = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.Exponent = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.Exponent, 0, len);
			newpos += len;
		}
		else k.Exponent = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.InverseQ = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.InverseQ, 0, len);
			newpos += len;
		}
		else k.InverseQ = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.Modulus = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.Modulus, 0, len);
			newpos += len;
		}
		else k.Modulus = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.P = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.P, 0, len);
			newpos += len;
		}
		else k.P = null;

		len = BitConverter.ToInt32(serdata, newpos);
		newpos += 4;
		if (len > 0)
		{
			k.Q = new byte[len];
			Buffer.BlockCopy(serdata, newpos, k.Q, 0, len);
			newpos += len;
		}
		else k.Q = null;

        // The unpacked key gets the same size and non-persistent setting as a newly generated
        // pair.
        m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
        m_RSA.ImportParameters(k);
        m_RSA.PersistKeyInCsp = false;
	}
	else throw new System.ApplicationException("Out of data while unpacking");
}
	}
#endregion // class RSAKeyPair 
}
