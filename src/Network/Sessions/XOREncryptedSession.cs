/*
 * Offers the same session interface as a reversible XOR over a repeating byte mask. The
 * parameterless factory draws a random 64-byte mask and exposes it through GetPublicKey and
 * PublicKey. The other factory adopts the byte array it is given as its mask, so a peer built from
 * that array shares the mask. The handshake methods keep their role checks but exchange nothing,
 * and both sides can encrypt and decrypt from construction on.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

using Client.Tools;

namespace Client.Network.Sessions
{
    internal sealed class XOREncryptedSession : IEncryptedSession
    {
        private bool IsSAInitialized;
        private bool IsClientSession;

        /// <summary>
        /// Serves as the key in both roles; its length sets the cycle, and the same array is
        /// returned as the public key.
        /// </summary>
        private byte[] varXORMask;

        #region Constructors

        private XOREncryptedSession(byte[] key)
        {
            IsClientSession = true;
            varXORMask = key;
            IsSAInitialized = true;
        }


        private XOREncryptedSession()
        {
            IsClientSession = false;

            RandomNumberGenerator rand = RandomNumberGenerator.Create();

            varXORMask = new byte[64];
            rand.GetBytes(varXORMask);

            IsSAInitialized = true;
        }
        #endregion

        #region Static methods

        public static IEncryptedSession CreateInstance(byte[] publickey)
        {
            return new XOREncryptedSession(publickey);
        }

        public static IEncryptedSession CreateInstance()
        {
            return new XOREncryptedSession();
        }
        #endregion

        #region Abstract methods for EncryptedSession base

        byte[] IEncryptedSession.EncryptSymmetricKey()
        {
            if (IsClientSession == false)
            {
                throw new Exception("EncryptSymmetricKey is client side method only.");
            }

            // Returns null because the mask is already shared and there is no separate key to
            // encrypt.
            return null;
        }

        void IEncryptedSession.CheckSymmetricKeySignature(byte[] signature)
        {
            if (IsClientSession == false)
            {
                throw new Exception("CheckSymmetricKeySignature is client side method only.");
            }

            return;
        }

        void IEncryptedSession.DecryptSymetricKey(byte[] key, out byte[] signature)
        {
            if (IsClientSession == true)
            {
                throw new Exception("DecryptSymetricKey is client side method only.");
            }

            signature = null;
        }

        byte[] IEncryptedSession.Encrypt(byte[] data)
        {
            if (IsSAInitialized == false)
            {
                throw new Exception("Symmetric algorithm is not initialized.");
            }
          
            int bytesleft = data.Length;
            int index = 0;
            byte[] newdata = new byte[data.Length];
            // The input is copied first, so the caller's array is left unchanged.
            Array.Copy(data, newdata, data.Length);
            // Empty input still runs the body once with range 0 and returns an empty array.
            do
            {
                // Each pass XORs up to one mask length and restarts at mask index 0: 150 bytes
                // with a 64-byte mask go in passes of 64, 64 and 22.
                int range = (bytesleft < this.varXORMask.Length) ? bytesleft : this.varXORMask.Length;
                for (int i = 0; i < range; i++, index++, bytesleft--)
                {
                    newdata[index] ^= this.varXORMask[i];
                }
            } while (bytesleft >= 1);

            return newdata;
        }

        byte[] IEncryptedSession.Decrypt(byte[] data)
        {
            if (IsSAInitialized == false)
            {
                throw new Exception("Symmetric algorithm is not initialized.");
            }

            int bytesleft = data.Length;
            int index = 0;
            byte[] newdata = new byte[data.Length];
            Array.Copy(data, newdata, data.Length);
            do 
            {                
                // Same steps as Encrypt; XOR with the same mask undoes itself, so encrypting and
                // then decrypting returns the original bytes.
                int range = (bytesleft < this.varXORMask.Length) ? bytesleft : this.varXORMask.Length;
                for (int i = 0; i < range; i++, index++, bytesleft--)
                {
                    newdata[index] ^= this.varXORMask[i];
                }
            } while (bytesleft >= 1);

            return newdata;
        }
        #endregion

        #region Protected methods prototypes

        byte[] IEncryptedSession.GetPublicKey()
        {
            // Returns the mask array itself, which is how the side that owns the key hands it to
            // the peer.
            return this.varXORMask;
        }
        #endregion

        #region Public properties

        public byte[] PublicKey
        {
            get { return varXORMask; }
        }
        #endregion
    }
}
