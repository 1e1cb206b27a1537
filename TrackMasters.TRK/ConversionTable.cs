/*
 * Holds the static lookup tables that turn a stunt-rally track element into TrackMasters terms. A
 * source piece id becomes a TM id through pieceMap, that TM id then keys both the footprint table
 * and the rotation-correction table, and the source theme becomes an environment type. The decoder
 * calls GetTMId first and feeds its result to GetTMSize and GetTMRotationOffset, so all three
 * tables share the TM id space. Every lookup falls back to a neutral value instead of failing:
 * ABSENT for unknown pieces, a 1x1 footprint, no extra rotation, and the Town environment.
 */
using LSRutil;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Policy;

namespace TrackMasters.TRK
{
    /// <summary>
    /// The decoder reuses these constants beyond their piece meaning: ABSENT also serves as a zero
    /// rotation, and BLOCK_ID's value 6 becomes the centring offset for small tracks.
    /// </summary>
    public class ConversionTable
    {
        /// <summary>
        /// Id for "piece absent" stunt rally
        /// </summary>
        public const byte
            ABSENT = 0,
            /// <summary>
            /// Id for "block" TrackMasters
            /// </summary>
            BLOCK_ID = 6,
            /// <summary>
            /// Id for "arrival" TrackMasters
            /// </summary>
            ARRIVAL_ID = 1,
            /// <summary>
            /// Id for "straight road" TrackMasters
            /// </summary>
            STRAIGHT_ROAD_ID = 3,
            /// <summary>
            /// Id for "walled straight road" TrackMasters
            /// </summary>
            STRAIGHT_ROAD_WALLED_ID = 4;

        /// <summary>
        /// Parameters: xid<br/>
        /// Returns: tmsize (x,y)<br/>
        /// Returns size of a TM piece if the STRK piece didn't exist
        /// </summary>
        public static Dictionary<int, (byte, byte)> sizeMap = new Dictionary<int, (byte, byte)>()
        {
            {  7 , (2, 2) },
            { 10 , (2, 2) },
            {  0 , (1, 2) },
            {  8 , (1, 2) },
            {  9 , (1, 3) },
            { 17 , (2, 2) },
            { 19 , (2, 2) },
            { 16 , (2, 2) },
            { 15 , (2, 2) },
            { 21 , (2, 2) },
            { 22 , (2, 2) },
        };

        /// <summary>
        /// Looks up by TM id, not source id; Item1 is the extent the decoder shifts along x and
        /// Item2 the one along z. Any id missing from sizeMap counts as a single cell, e.g. 3 gives
        /// (1, 1) while 9 gives (1, 3).
        /// </summary>
        public static (byte, byte) GetTMSize(int tmid)
        {
            if (!sizeMap.ContainsKey(tmid))
                return (1, 1);
            return sizeMap[tmid];
        }

        /// <summary>
        /// Some pieces need to be rotated when placed on TM so they're correctly aligned with the game
        ///  
        /// Parameters: tmid<br/>
        /// Returns: rotation offset (0 = +0°, 1 = +90°, 2 = +180°, 3 = +270°)
        ///  
        /// </summary>
        private static Dictionary<int, byte> rotationOffsets = new Dictionary<int, byte>()
        {
            {  5 , 2 },
            { 10 , 1 },
            {  7 , 1 },
            {  2 , 1 },
            { 13 , 1 },
            { 25 , 3 },
            { 23 , 2 },
        };

        /// <summary>
        /// Gives the quarter turns added to a TM piece's rotation, and 0 for ids without an entry;
        /// the decoder adds it before its final modulo 4, so id 25, for example, contributes three
        /// quarter turns.
        /// </summary>
        public static byte GetTMRotationOffset(int tmid)
        {
            if (!rotationOffsets.ContainsKey(tmid))
                return 0;
            return rotationOffsets[tmid];
        }

        /// <summary>
        /// Attempts at converting a STRK piece into it's closest TM equivalent
        /// 
        /// Please use TMStackPieces for more information about any of the TMIDs
        /// 
        /// </summary>
        private static Dictionary<int, int> pieceMap = new Dictionary<int, int>()
        {
            { 0, 1 }, 
            { 1, 3 },
            { 2, 8 },
            { 3, 2 },
            { 4, 7 },
            { 5, 4 },
            { 6, 9 },
            { 7, 13 },
            { 8, 10 }, // might be finnicky...
            { 9, 4 },
            { 10, 5 },
            { 11, 0 },
            { 12, 11 },
            { 13, 0 },
            { 14, 26 },
            { 15, 0 },
            { 16, 0 },
            { 17, 0 },
            { 18, 5 },
            { 19, 0 },
            { 20, 0 },
            { 21, 12 },
            { 22, 3 },
            { 23, 3 },
            { 24, 3 },
            { 25, 0 },
            { 26, 6 },
            { 27, 6 },
            { 28, 6 },
            { 29, 12 },
            { 30, 5 },
            { 32, 16 },
            { 34, 21 },
            { 35, 15 },
            { 38, 22 },
            { 48, 25 },
            { 63, 23 },
            { 69, 6 },
            { 70, 3 },
            { 71, 6 },
            { 72, 6 },
            { 73, 0 },
        };

        /// <summary>
        /// An xid of -1 gives ABSENT, and so does an xid with no pieceMap entry, by way of the
        /// KeyNotFoundException caught below. Entries whose value is 0 also come out ABSENT, which
        /// the decoder logs as a missing equivalent; e.g. xid 4 gives 7, but xid 11 gives 0.
        /// </summary>
        public static byte GetTMId(int xid)
        {
            if (xid == -1)
                return ABSENT;

            try
            {
                int tmid = pieceMap[xid];
                return tmid == -1 ? ABSENT : (byte)tmid;
            }
            catch
            {
                return ABSENT;
            }
        }

        /// <summary>
        /// Only three source themes have a counterpart; every other theme falls through to Town.
        /// </summary>
        public static TrackMasters.Shared.TrackInfo.EEnvironmentType GetTMTheme(Track.TrackTheme theme)
        {
            switch (theme)
            {
                case Track.TrackTheme.AlpinePass:
                    return TrackMasters.Shared.TrackInfo.EEnvironmentType.Alpine;

                case Track.TrackTheme.StickUnderwater:
                    return TrackMasters.Shared.TrackInfo.EEnvironmentType.Underwater;

                case Track.TrackTheme.MicroMachinesTurbo:
                    return TrackMasters.Shared.TrackInfo.EEnvironmentType.Radio;

                default:
                    return TrackMasters.Shared.TrackInfo.EEnvironmentType.Town;
            }
        }
    }
}
