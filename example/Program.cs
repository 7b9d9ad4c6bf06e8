/*
 * Demonstrates the RSA classes on the command-line text. The public key is packed to bytes and
 * unpacked as a receiver would. The text is encrypted with that copy and decrypted by the pair,
 * then signed by the pair and verified with the copy.
 */
using System;
using System.Text;
using Cyvitix.Installer;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: mono Example.exe \"text to encrypt and sign\"");
            return 1;
        }
        byte[] text = Encoding.UTF8.GetBytes(args[0]);

        using (RSAKeyPair pair = new RSAKeyPair())
        {
            // hand the public key on as packed bytes, as a sender would receive it
            byte[] packed = pair.PublicKey.Pack();
            Console.WriteLine("packed public key: " + packed.Length + " bytes");
            RSAPubkey pubkey = RSAPubkey.Unpack(packed, 0);
            Console.WriteLine("unpacked key equals the pair: " + pubkey.Equals(pair));

            byte[] enc = pubkey.Encrypt(text, 0, text.Length);
            Console.WriteLine("encrypted " + text.Length + " bytes into " + enc.Length + " bytes");
            byte[] dec = pair.Decrypt(enc, 0, enc.Length);
            Console.WriteLine("decrypted: " + Encoding.UTF8.GetString(dec));

            byte[] sig = pair.Sign(text);
            Console.WriteLine("signature valid: " + pubkey.ValidateSignature(text, sig));
            // The using block disposes only the pair, so the unpacked key has to be disposed
            // separately.
            pubkey.Dispose();
        }
        return 0;
    }
}
