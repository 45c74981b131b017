/*
 * Sets up an encrypted channel in two roles. The parameterless factory builds the side that owns
 * an RSA key pair and hands out its public blob, and the factory that takes that blob builds the
 * side that generates a random TripleDES key. The key-generating side encrypts its key under the
 * public key; the key-pair side decrypts it, installs it and returns an RSA signature over its
 * SHA1 hash, which the first side then verifies. On the key-pair side, Encrypt and Decrypt throw
 * until DecryptSymetricKey has run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Client.Network.Sessions
{
    internal sealed class TripleDESEncryptedSession : IEncryptedSession
    {
        private bool IsSAInitialized;
        /// <summary>
        /// Selects which handshake methods are allowed; each one throws when it is called from the
        /// wrong role.
        /// </summary>
        private bool IsClientSession;
        private RSACryptoServiceProvider RSAInstance;
        private TripleDESCryptoServiceProvider SAInstance;

        #region Constructors

        private TripleDESEncryptedSession(byte[] publickey)
        {
            IsClientSession = true;
            SAInstance = TripleDES.Create() as TripleDESCryptoServiceProvider;
            // Both roles assign the same IV, so only the key has to be exchanged for the two ends
            // to agree.
            SAInstance.IV = new byte[8];

            SAInstance.GenerateKey();
            RSAInstance = RSA.Create() as RSACryptoServiceProvider;
            RSAInstance.ImportCspBlob(publickey);

            IsSAInitialized = true;
        }


        private TripleDESEncryptedSession()
        {
            IsClientSession = false;
            SAInstance = TripleDES.Create() as TripleDESCryptoServiceProvider;
            SAInstance.IV = new byte[8];
            // No key is imported, so this instance uses its own RSA key pair, whose public part
            // GetPublicKey and PublicKey export.
            RSAInstance = RSA.Create() as RSACryptoServiceProvider;
        }
        #endregion

        #region Static methods

        public static IEncryptedSession CreateInstance(byte[] publickey)
        {
            return new TripleDESEncryptedSession(publickey);
        }

        public static IEncryptedSession CreateInstance()
        {
            return new TripleDESEncryptedSession();
        }
        #endregion

        #region Abstract methods for EncryptedSession base

        byte[] IEncryptedSession.EncryptSymmetricKey()
        {
            if (IsClientSession == false)
            {
                throw new Exception("EncryptSymmetricKey is client side method only.");
            }

            // Passing false selects PKCS#1 v1.5 padding rather than OAEP, matching the Decrypt
            // call on the other side.
            return RSAInstance.Encrypt(SAInstance.Key, false);
        }

        void IEncryptedSession.CheckSymmetricKeySignature(byte[] signature)
        {
            if (IsClientSession == false)
            {
                throw new Exception("CheckSymmetricKeySignature is client side method only.");
            }

            AsymmetricSignatureDeformatter DeFormatter = new RSAPKCS1SignatureDeformatter(RSAInstance);
            DeFormatter.SetHashAlgorithm("SHA1");

            SHA1 sha = new SHA1CryptoServiceProvider();
            // The peer signs the SHA1 hash of the key it decrypted, so a passing check shows that
            // it recovered exactly this key and holds the private half of the imported blob.
            byte[] hash = sha.ComputeHash(SAInstance.Key);

            if (DeFormatter.VerifySignature(hash, signature))
            {
                return;
            }

            throw new Exception("VerifySignature failed.");
        }

        void IEncryptedSession.DecryptSymetricKey(byte[] key, out byte[] signature)
        {
            if (IsClientSession == true)
            {
                throw new Exception("DecryptSymetricKey is client side method only.");
            }
            // Replaces the randomly created key with the one the client chose, and only after this
            // do Encrypt and Decrypt stop throwing.
            SAInstance.Key = RSAInstance.Decrypt(key, false);

            SHA1 sha = new SHA1CryptoServiceProvider();
            byte[] hash = sha.ComputeHash(SAInstance.Key);

            AsymmetricSignatureFormatter Formatter = new RSAPKCS1SignatureFormatter(RSAInstance);

            Formatter.SetHashAlgorithm("SHA1");
            // Signed with this side's private key, so the client can check it with the public key
            // it imported.
            signature = Formatter.CreateSignature(hash);

            IsSAInitialized = true;
        }     

        byte[] IEncryptedSession.Encrypt(byte[] data)
        {
            if (IsSAInitialized == false)
            {
                throw new Exception("Symmetric algorithm is not initialized.");
            }

            using (ICryptoTransform encoder = SAInstance.CreateEncryptor())
            using (MemoryStream ms = new MemoryStream())
            using (CryptoStream cs = new CryptoStream(ms, encoder, CryptoStreamMode.Write))
            {
                cs.Write(data, 0, data.Length);
                // Writes the final padded block; without this call, ms would lack the last block
                // of ciphertext.
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
        }

        byte[] IEncryptedSession.Decrypt(byte[] data)
        {
            if (IsSAInitialized == false)
            {
                throw new Exception("Symmetric algorithm is not initialized.");
            }

            using (ICryptoTransform encoder = SAInstance.CreateDecryptor())
            using (MemoryStream ms = new MemoryStream(data))
            using (CryptoStream cs = new CryptoStream(ms, encoder, CryptoStreamMode.Read))
            using (BinaryReader sr = new BinaryReader(cs))
            {
                // Ciphertext is never shorter than plaintext, so asking for data.Length bytes
                // reads to the end and returns only the decrypted bytes: 5 plain bytes encrypt to
                // one 8-byte block, and ReadBytes(8) returns those 5.
                return sr.ReadBytes(data.Length);
            }
        }
        #endregion

        #region Protected methods prototypes

        byte[] IEncryptedSession.GetPublicKey()
        {
            return RSAInstance.ExportCspBlob(false);
        }
        #endregion

        #region Public properties

        public byte[] PublicKey
        {
            get { return RSAInstance.ExportCspBlob(false); }
        }
        #endregion
    }
}
