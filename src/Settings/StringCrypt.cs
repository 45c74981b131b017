using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Client.Settings
{
    /// <summary>
    /// Encrypts text with Triple DES. The Triple DES key is carried in RSA-encrypted form, and the
    /// RSA key pair comes from the static key blob.
    /// </summary>
    class StringCrypt
    {
        RSACryptoServiceProvider varRSAInstance;

        // RSA key blob (placeholder)
        static byte[] varBLOB = new byte[0];

        public StringCrypt()
        {
            varRSAInstance = RSA.Create() as RSACryptoServiceProvider;
            varRSAInstance.ImportCspBlob(varBLOB);
        }

        public byte[] GetBytes(byte[] info, string text)
        {
            TripleDESCryptoServiceProvider des = TripleDES.Create() as TripleDESCryptoServiceProvider;
            // The IV is all zeros, so the same text under the same key always gives the same
            // bytes.
            des.IV = new byte[8];
            // info must be the output of GetInfo made with the same RSA key, or the decrypt
            // throws.
            des.Key = varRSAInstance.Decrypt(info, false);
            ICryptoTransform encryptor = des.CreateEncryptor();
            MemoryStream output = new MemoryStream();
            CryptoStream crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
            // ASCII turns any character outside 0 to 127 into '?', so such names do not survive
            // the round trip.
            byte[] plain = Encoding.ASCII.GetBytes(text);
            crypto.Write(plain, 0, plain.Length);
            crypto.FlushFinalBlock();
            return output.ToArray();
        }

        public string GetString(byte[] info, byte[] bytes)
        {
            TripleDESCryptoServiceProvider des = TripleDES.Create() as TripleDESCryptoServiceProvider;
            des.IV = new byte[8];
            des.Key = varRSAInstance.Decrypt(info, false);
            ICryptoTransform decryptor = des.CreateDecryptor();
            MemoryStream input = new MemoryStream(bytes);
            CryptoStream crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
            BinaryReader reader = new BinaryReader(crypto);
            // The plain text is never longer than the cipher text, so this length reads all of it.
            byte[] plain = reader.ReadBytes(bytes.Length);
            return Encoding.ASCII.GetString(plain);
        }

        /// <summary>
        /// Makes a new random Triple DES key and returns it encrypted with RSA PKCS#1 v1.5 padding.
        /// </summary>
        public byte[] GetInfo()
        {
            TripleDESCryptoServiceProvider des = TripleDES.Create() as TripleDESCryptoServiceProvider;
            des.IV = new byte[8];
            des.GenerateKey();
            return varRSAInstance.Encrypt(des.Key, false);
        }
    }
}
