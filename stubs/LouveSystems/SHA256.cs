// Stand-in for the LouveSystems cryptography library, which no registry serves: only the member that
// SerializationReadyTrack.MakeChecksum calls, hashing with the framework's SHA-256.
using System;

namespace LouveSystems.Cryptography.HashAlgorithms
{
    public class SHA256
    {
        /// <summary>Returns the SHA-256 digest of the bytes as a hex string.</summary>
        public string Hash(byte[] data)
        {
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
        }
    }
}
