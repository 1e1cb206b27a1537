// Stand-in for the LSRutil library's track, which no registry serves: only the members that
// TrackMasters.TRK calls, filled by TrkReader from a stunt-rally .trk file.
using System.Collections.Generic;

namespace LSRutil
{
    public class Track
    {
        /// <summary>0 is a small 8x8 track; any other value a big 16x16 one.</summary>
        public enum TrackSize { SMALL }

        public enum TrackTheme { StickUnderwater, AlpinePass, MicroMachinesTurbo }

        public TrackSize size;
        public TrackTheme theme;
        /// <summary>0 day, 1 night.</summary>
        public int time;

        internal readonly List<TrackElement> elements = new List<TrackElement>();

        /// <summary>One element for every tile of the area in use, empty ones included.</summary>
        public List<TrackElement> GetElements()
        {
            return elements;
        }
    }

    public class TrackElement
    {
        public enum TrackRotation { ZERO, NINETY, ONE_EIGHTY, TWO_SEVENTY }

        /// <summary>Block number, level (0 on the ground) and tile number within the block.</summary>
        public int X, Y, Z;
        /// <summary>The piece id, -1 for an empty tile.</summary>
        public int id, xid;
        /// <summary>The tile's byte offset in the file.</summary>
        public long pos;
        public TrackRotation rotation;
    }
}
