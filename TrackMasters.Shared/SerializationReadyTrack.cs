/*
 * Defines the serializable track payload: its info, standard and custom parts, and an optional
 * encrypted demo. MakeChecksum binary-serializes the standard parts, then the custom parts only
 * when there are any, and returns the SHA-256 hash of those bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using LouveSystems.Cryptography.HashAlgorithms;

namespace TrackMasters.Shared
{
    [Serializable]
    public class CustomTrackElement
    {
        public string id;
        public byte rotation;

        public int x;
        public int y;
        public int z;

        public CustomTrackElement(string id, byte rotation, int x, int y, int z)
        {
            this.id = id;
            this.rotation = rotation;
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

	[Serializable]
	public class SerializationReadyTrack
	{
        public TrackInfo trackInfo;
		public List<TrackElement> trackElements;
        public List<CustomTrackElement> customTrackElements = new List<CustomTrackElement>();
        public byte[] encryptedDemo; //if there's no demo, this is null

		public string MakeChecksum()
		{
			string hash = string.Empty;

			using( MemoryStream ms = new MemoryStream() )
			{
				BinaryFormatter bf = new BinaryFormatter();

                bf.Serialize( ms, this.trackElements );
                // Skipping an empty list gives a track without custom parts the same hash whether
                // the list is null or empty. trackInfo and encryptedDemo never enter the hash.
                if( customTrackElements != null && customTrackElements.Count > 0 )
                {
                    bf.Serialize( ms, this.customTrackElements );
                }

                hash = new SHA256().Hash( ms.ToArray() );
			}

			return hash;
		}
	}
}
