/*
 * Serializable record of one standard track part: a byte id, a rotation and integer x, y, z
 * coordinates.
 */
using System;

namespace TrackMasters.Shared
{
	[Serializable]
	public class TrackElement
	{
		public byte id;
		public byte rotation;

		public int x;
		public int y;
		public int z;

		public TrackElement(byte id, byte rotation, int x, int y, int z)
		{
			this.id = id;
			this.rotation = rotation;
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}
}
