namespace Client.Network.Sessions
{
    /// <summary>
    /// One side of an encrypted link: the client encrypts its symmetric key with the server's public key,
    /// the server decrypts it and signs it, and both then encrypt the packets with it.
    /// </summary>
    public interface IEncryptedSession
    {
        byte[] EncryptSymmetricKey();
        void CheckSymmetricKeySignature(byte[] signature);
        void DecryptSymetricKey(byte[] key, out byte[] signature);
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
        byte[] GetPublicKey();
    }
}
