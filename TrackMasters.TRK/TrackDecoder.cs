/*
 * Turns raw stunt-rally track bytes into a SerializationReadyTrack: ParseHeaders reads the file
 * for metadata such as theme and time of day, and ReadTrack reads it again to rebuild the piece
 * grid. ReadTrack first sorts the source elements into a jagged x/y/z array. It then scans every
 * target cell in x, y, z order, mirroring x, centring small tracks, and converting ids and
 * rotations through ConversionTable into a flat 16x4x16 buffer. Shifted pieces, arrivals and the
 * support blocks under raised pieces are queued during the scan and written only after it, so they
 * override what the scan left in those cells.
 */
using LSRutil.TRK;
using System;
using System.Collections.Generic;
using System.IO;
using TrackMasters.Shared;

namespace TrackMasters.TRK
{
    /// <summary>
    /// Stateless: every call builds its own reader, buffer and queue, so nothing carries over
    /// between conversions.
    /// </summary>
    public static class TrackDecoder
    {
        /// <summary>
        /// Decodes a given binary track into a serialization ready format,<br/>
        /// Used with <see cref="TrackMasters.Container.TrackContainer.WriteTrack(SerializationReadyTrack)"/><br/>
        /// Okay seriously anyone should be able to decode a track like this
        /// </summary>
        public static SerializationReadyTrack DeserializeTrack(byte[] binaryData, string trackName, Action<string> loggingOutput = null)
        {
            // Logging defaults to the console, and the same delegate is handed to ReadTrack, which
            // reports every converted, skipped or missing piece through it.
            if (loggingOutput == null)
                loggingOutput = Console.WriteLine;

            // Only an InvalidDataException is rewrapped as a DecodingErrorException; ReadTrack's
            // own DecodingErrorException and its plain Exception throws pass through unchanged.
            try
            {
                TrackInfo info = ParseHeaders(binaryData, trackName);
                List<TrackElement> elements = ReadTrack(binaryData, loggingOutput);
                return new SerializationReadyTrack()
                {
                    trackInfo = info,
                    trackElements = elements
                };
            }
            catch (InvalidDataException e) { throw new TrackMasters.Shared.TrackDecoder.DecodingErrorException(e.Message); }
        }

        /// <summary>
        /// Embedded in the author string of every decoded track.
        /// </summary>
        public const byte TRK_DECODER_VERSION = 2;

        /// <summary>
        /// Height stack limit for the STRK level grid <br/>
        /// Must be 4
        /// </summary>
        public static int GRID_MAX_STACK_HEIGHT { get { return 4; } }

        /// <summary>Width of the STRK grid</summary>
        public static byte GRID_SIZE_X { get { return 16; } }
        /// <summary>Depth of the STRK grid</summary>
        public static byte GRID_SIZE_Z { get { return 16; } }

        /// <summary>
        /// Mirror on X axis because STRK does be opposite (we need to put the start at the bottom left</para>
        /// Currently broken!
        /// </summary>
        public const bool MIRROR_X = true;


        /// <summary>Reads the parts of the file slightly easier</summary>
        public static TrackInfo ParseHeaders(byte[] binaryData, string trackName)
        {
            using(MemoryStream ms = new MemoryStream(binaryData))
            {
                // Cursed
                LSRutil.Track track = new TrkReader().ReadTrack(ms);
                // Every call gets a fresh Guid and the current time, so decoding the same bytes
                // twice yields two distinct tracks. The light setting is the source time value
                // doubled, e.g. time 1 becomes setting 2, while leaderboard, validity and version
                // are fixed.
                return new TrackInfo()
                {
                    trackName = trackName,
                    author = $"Lego Stunt Rally (LSRUtil v{TrackDecoder.TRK_DECODER_VERSION})",
                    id = Guid.NewGuid(),
                    leaderboard = new TrackInfo.Leaderboard(TrackInfo.LEADERBOARD_DEFAULT_LENGTH),
                    environment = ConversionTable.GetTMTheme(track.theme),
                    validity = TrackInfo.EValidity.VALID,
                    lightSetting = (TrackInfo.ELightSettingType)((byte)track.time * 2),
                    version = TrackMasters.Shared.TrackDecoder.TRACK_MAJOR_VERSION,
                    isProtected = false,
                    createTime = DateTime.Now
                };
            }
        }

        /// <summary>Converts the track STRK into one for TM</summary>
        private static List<TrackElement> ReadTrack(byte[] binaryData, Action<string> loggingOutput = null)
        {
            if (loggingOutput == null)
                loggingOutput = Console.WriteLine;

            // Holds one entry per target cell, 16 * 4 * 16 = 1024, addressed through GetIndex; the
            // scan below writes every slot, so the returned list has no gaps.
            TrackElement[] buffer = new TrackElement[GRID_SIZE_X * GRID_MAX_STACK_HEIGHT * GRID_SIZE_Z];

            TrkReader trkReader = new TrkReader();

            using (MemoryStream ms = new MemoryStream(binaryData))
            {
                // Parses the bytes again, separately from ParseHeaders; the track size read here
                // decides the centring offset below.
                LSRutil.Track track = trkReader.ReadTrack(ms);
                List<LSRutil.TrackElement> elements = track.GetElements();

                // Source pieces are indexed [x][y][z], and inner arrays are allocated only when an
                // element needs them, so the lookups below use ?. to treat unallocated rows as
                // empty.
                LSRutil.TrackElement[][][] strkPieces = new LSRutil.TrackElement[GRID_SIZE_X][][];
                foreach(LSRutil.TrackElement element in elements)
                {
                    try
                    {
                        if (strkPieces[element.X] == null)
                            strkPieces[element.X] = new LSRutil.TrackElement[GRID_MAX_STACK_HEIGHT][];
                        if (strkPieces[element.X][element.Y] == null)
                            strkPieces[element.X][element.Y] = new LSRutil.TrackElement[GRID_SIZE_Z];
                        strkPieces[element.X][element.Y][element.Z] = element;
                    }
                    catch(IndexOutOfRangeException)
                    {
                        // A coordinate outside 0..15 for x or z, or outside 0..3 for y, including
                        // a negative one, surfaces here as a decoding error that names the
                        // element.
                        throw new TrackMasters.Shared.TrackDecoder.DecodingErrorException($"Invalid position for element {element.id}/{element.xid}: {element.X} {element.Y} {element.Z}");
                    }
                }

                // Small tracks take BLOCK_ID's value, 6, as the offset, so offset / 2 leaves a
                // 3-cell margin on every side; large tracks use 0 and fill the whole grid.
                byte offset = track.size == LSRutil.Track.TrackSize.SMALL ? ConversionTable.BLOCK_ID : ConversionTable.ABSENT;

                // Arrivals are terrible so we need a list of pieces to put while we skip the position at the spot which spawns the arrival piece
                Queue<TrackElement> nextSidePieces = new Queue<TrackElement>();

                // TM stunt cars only spawn at the bottom leftmost part of the grid
                // X+ and Z+ are positive maths, instead of mirroring our translator, we instead mirror the rendering code (OOOF)
                for (byte x = 0; x < GRID_SIZE_X; ++x)
                    for (byte y = 0; y < GRID_MAX_STACK_HEIGHT; ++y)
                        for (byte z = 0; z < GRID_SIZE_Z; ++z)
                        {
                            // We shift over our cursor to our stunt piece
                            // Mirror X while using offset to center the big 20x20 track to TM's 16x16 grid
                            int cursorX = GRID_SIZE_X - 1- x - offset /2;
                            int cursorZ = z - offset / 2;
                            // With offset 6, target x 3..12 reads source x 12 - x (9 down to 0),
                            // and target z 3..12 reads source z 0..9, so a 10x10 source area sits
                            // in the middle. With offset 0, source x is 15 - x and z is unchanged;
                            // cells in the margin become padding.
                            if (x < offset / 2 || z < offset / 2 || x >= GRID_SIZE_X - offset / 2 || z >= GRID_SIZE_Z - offset / 2)
                            {
                                loggingOutput($"Skipping x{x,-3} z{z,-3} because offset is {offset}");

                                // 'Inverts' X once then checks if it didn't try to something outside the grid bounds
                                // Also checking for some reason we already placed a piece at this position
                                if (cursorX > 0 && cursorZ > 0 && cursorX < GRID_SIZE_X && cursorZ < GRID_SIZE_Z)
                                {
                                    // A source piece that would fall into the margin aborts the
                                    // whole conversion instead of being dropped; e.g. with offset
                                    // 6, target x 0 looks at source x 12.
                                    if (strkPieces[cursorX]?[y]?[cursorZ] != null)
                                    {
                                        throw new Exception();
                                    }
                                }

                                // This region is our padding
                                buffer[GetIndex(x, y, z)] = new TrackElement(ConversionTable.ABSENT, 0, x, y, z);
                                continue;
                            }

                            // TM pieces no exist in the top and right of the grid just skip it
                            if (offset != 0)
                            {
                                if (cursorX >= GRID_SIZE_X || cursorZ >= GRID_SIZE_Z)
                                {
                                    buffer[GetIndex(x, y, z)] = new TrackElement(ConversionTable.ABSENT, 0, x, y, z);
                                    loggingOutput($"Skipping x{x,-3} z{z,-3} because offset is {offset} and it's out of grid");
                                    continue;
                                }
                            }

                            // Check definition
                            LSRutil.TrackElement strkPiece = strkPieces[cursorX]?[y]?[cursorZ];


                            sbyte xOffset = 0, zOffset = 0;

                            int rotateOffset = 0;

                            // Convert into TM
                            byte tmid = strkPiece == null ? ConversionTable.ABSENT : ConversionTable.GetTMId(strkPiece.xid);
                            bool error = false;
                            if (strkPiece != null)
                            {
                                // ABSENT from a real xid (above -1) means pieceMap had no usable
                                // equivalent. The cell is then written as empty, but it is flagged
                                // so that blocks are still stacked under it when it is above
                                // ground.
                                if (tmid == ConversionTable.ABSENT && strkPiece.xid > -1) // ABSENT means the piece was absent so it won't write any warnings
                                {
                                    loggingOutput($"MISSING corresponding element for XID {strkPiece.xid} AT x{x,-3} y{y,-3} z{z,-3}");
                                    error = true; // Not really needed but... flag it anyways
                                }
                                else if (strkPiece.xid > -1)
                                {
                                    loggingOutput($"XID {strkPiece.xid} {strkPiece.pos,10} => TMID {tmid} (x{x,-3} y{y,-3} z{z,-3})");
                                }

                                // LSR rotates clockwise TM rotations go counter clockwise so we subtract
                                // We invert it because fuck you that's why
                                switch (strkPiece.rotation)
                                {
                                    // Each rotation picks a base quarter turn, and for multi-cell
                                    // pieces it shifts the anchor back along x and/or z by the
                                    // footprint minus one; NINETY needs no shift. E.g. TM 7 (2x2)
                                    // at ONE_EIGHTY moves by -1 on both axes.
                                    case LSRutil.TrackElement.TrackRotation.TWO_SEVENTY:
                                        zOffset -= (sbyte)(ConversionTable.GetTMSize(tmid).Item2 - 1);
                                        rotateOffset = 2;
                                        break;
                                    case LSRutil.TrackElement.TrackRotation.ZERO:
                                        xOffset -= (sbyte)(ConversionTable.GetTMSize(tmid).Item1 - 1);
                                        rotateOffset = 0;
                                        break;
                                    case LSRutil.TrackElement.TrackRotation.NINETY:
                                        rotateOffset = 1;
                                        break;
                                    case LSRutil.TrackElement.TrackRotation.ONE_EIGHTY:
                                        xOffset -= (sbyte)(ConversionTable.GetTMSize(tmid).Item1 - 1);
                                        zOffset -= (sbyte)(ConversionTable.GetTMSize(tmid).Item2 - 1);
                                        rotateOffset = 3;
                                        break;
                                }
                            }

                            int adjustedCursorX = x + xOffset;
                            int adjustedCursorZ = z + zOffset;
                            if (strkPiece != null) // we don't care actually this should never throw because we need the index of the nothing piece
                            {
                                if (adjustedCursorX > GRID_SIZE_X || adjustedCursorZ > GRID_SIZE_Z)
                                    throw new Exception(); // Skill issue if you get here.
                            }

                            // Modify rotation offset based one if it has an offset, some pieces in TM aren't the same as STRK so we add their offset here
                            rotateOffset = (rotateOffset + ConversionTable.GetTMRotationOffset(tmid) + 3) % 4;

                            // The final rotation is (base + table offset + 3) mod 4, one quarter
                            // turn less than their sum. A straight road at ZERO ends as 3, TM 7 at
                            // ONE_EIGHTY gives (3 + 1 + 3) % 4 = 3, and empty cells likewise carry
                            // rotation 3.
                            var convertedPiece = new TrackElement(tmid, (byte)rotateOffset, adjustedCursorX, y, adjustedCursorZ);

                            // Inform the next piece we need to fill the hole.
                            if (tmid == ConversionTable.ARRIVAL_ID || (tmid != ConversionTable.ABSENT && (xOffset != 0 || zOffset != 0)))
                            {
                                // Arrivals and shifted pieces go to the queue, and their own cell
                                // gets an empty placeholder. Writing them after the scan places
                                // them at shifted cells the scan has already passed and lets
                                // arrivals inspect finished neighbours.
                                nextSidePieces.Enqueue(convertedPiece);
                                convertedPiece = new TrackElement(ConversionTable.ABSENT, 0, x, y, z);
                                loggingOutput($"ENQUEUING future piece {tmid} (x:{adjustedCursorX,-3} y:{y} z:{adjustedCursorZ,-3}) WITH offsets x{xOffset} z{zOffset}");
                            }

                            // If we try to generate a TM piece as Height != 0 we need to add some blocks below it
                            if (y > 0 & error || tmid != ConversionTable.ABSENT)
                            {
                                // Precedence reads this as (y > 0 & error) || tmid != ABSENT, so
                                // every real piece, and every unmatched piece above ground, queues
                                // BLOCK_ID entries at each lower level of the unshifted x, z. E.g.
                                // a piece at y 2 queues blocks at y 1 and y 0.
                                for (int j = y - 1; j >= 0; j--)
                                {
                                    nextSidePieces.Enqueue(new TrackElement(ConversionTable.BLOCK_ID, ConversionTable.ABSENT, x, j, z));
                                }
                            }


                            if (tmid != ConversionTable.ABSENT)
                            {
                                loggingOutput($"WROTE {tmid} (x:{x,-3} y:{y} z:{z,-3}) WITH ROTATION {rotateOffset}");
                            }

                            buffer[GetIndex(x, y, z)] = convertedPiece;
                        }

                // The queue drains in FIFO order and each entry overwrites its target slot, so a
                // later entry for the same cell replaces an earlier one.
                while(nextSidePieces.Count > 0)
                {
                    var nextpiece = nextSidePieces.Dequeue();
                    var index = GetIndex(nextpiece.x, nextpiece.y, nextpiece.z);
                    // This is ugly as hell
                    if(nextpiece.id == ConversionTable.ARRIVAL_ID)
                    {
                        int offsetX = 0;
                        int offsetZ = 0;
                        // Picks the neighbour an arrival needs from its final rotation: 0 looks at
                        // x + 1, 1 at z - 1, 2 at z + 1, and 3 at x - 1.
                        switch(nextpiece.rotation)
                        {
                            case 0:
                                offsetX = +1;
                                break;
                            case 1:
                                offsetZ = -1;
                                break;
                            case 2:
                                offsetZ = +1;
                                break;
                            case 3:
                                offsetX = -1;
                                break;
                        }
                        int arrivalIndex = GetIndex(nextpiece.x + offsetX, nextpiece.y, nextpiece.z + offsetZ);
                        bool cleared = false;
                        bool insideGrid = nextpiece.x + offsetX >= 0 && nextpiece.x + offsetX < GRID_SIZE_X && nextpiece.z + offsetZ >= 0 && nextpiece.z + offsetZ < GRID_SIZE_Z;
                        if(insideGrid && buffer[arrivalIndex] != null)
                        {
                            // Only a plain or walled straight road gives way; the arrival then
                            // takes that neighbour's slot while keeping its own coordinates, and
                            // its original cell keeps the empty placeholder.
                            if(buffer[arrivalIndex].id == ConversionTable.STRAIGHT_ROAD_ID || buffer[arrivalIndex].id == ConversionTable.STRAIGHT_ROAD_WALLED_ID)
                            {
                                loggingOutput($"Cleared track element at position {nextpiece.x + offsetX,-3} {nextpiece.y,-3} {nextpiece.z + offsetZ,-3} to make way for the arrival");
                                buffer[arrivalIndex].id = ConversionTable.ABSENT;
                                index = arrivalIndex;
                                cleared = true;
                            }
                        }

                        // With no straight road beside it on the grid, the arrival is downgraded to ABSENT and
                        // written back into its own cell, so no finish piece is placed there.
                        if (!cleared)
                        {
                            loggingOutput($"Removed arrival (no space)");
                            nextpiece.id = ConversionTable.ABSENT;
                        }
                    }
                    buffer[index] = nextpiece;
                        
                    loggingOutput($"WRITING future piece {nextpiece.id} (x:{nextpiece.x,-3} y:{nextpiece.y} z:{nextpiece.z,-3})");
                }
            }

            // Convert to flat list
            return new List<TrackElement>(buffer);
        }

        /// <summary>Gets the index for the build in a flat list using GRID_MAX_STACK_HEIGHT and GRID_SIZE_X </summary>
        private static int GetIndex(int x, int y, int z)
        {
            // Layout is x-major, then y, then z, matching the scan order, with strides 64 and 16
            // for the 16x4x16 grid; e.g. (1, 2, 3) gives 64 + 32 + 3 = 99, and valid cells span
            // 0..1023.
            return x * GRID_MAX_STACK_HEIGHT * GRID_SIZE_X + y * GRID_SIZE_X + z;
        }

        /// <summary>
        /// Rotates an STRK build position clockwise (Doesn't change height)</para>
        /// Unconfirmed with odd maps
        /// <remarks>Untested! Use at your own risk</remarks>
        /// </summary>
        private static void RotateClockwise(int x, int z, out int rx, out int rz)
        {
            // Radians instead of degrees!! oh my god!!
            double sin = Math.Sin(Math.PI / 2);
            double cos = Math.Cos(Math.PI / 2);

            float roffsetX = (GRID_SIZE_X - 1f) / 2f;
            float roffsetZ = (GRID_SIZE_Z - 1f) / 2f;

            float nx = x - roffsetX;
            float nz = z - roffsetZ;

            double rotatedX = nx * cos - nz * sin;
            double rotatedZ = nx * sin + nz * cos;

            rx = (int)Math.Round(rotatedX + roffsetX);
            rz = (int)Math.Round(rotatedZ + roffsetZ);
        }
    }
}
