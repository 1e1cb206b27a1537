/*
 * Reads and writes the TrackMasters binary track format, and patches fields of buffers that are
 * already encoded. Every reader first searches for the TRACKMASTERS magic. ReadHeaders then parses
 * a header whose fields depend on the version and, for versions above 8, leaves the stream at the
 * TRACKDATA marker for ReadTrack. After the grid, DeserializeTrack reads custom parts and then a
 * demo block, in that fixed order and only when the header calls for them. SerializeTrack writes
 * the same layout using the static version override set through SetCompatibilityVersion, which
 * every later call shares. SetTrackProtection and GetWithReplacedLeaderboards walk the header
 * again to overwrite one byte or splice in a new leaderboard, and MergeLeaderboards combines score
 * lists.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace TrackMasters.Shared
{
    public static class TrackDecoder
    {
        /// <summary>
        /// Matched byte by byte, each byte taken as one char, so the magic is effectively compared
        /// as ASCII.
        /// </summary>
        public const string FILE_MAGIC_HEADER = "TRACKMASTERS";
        public const string FILE_MAGIC_FOOTER = "ENDOF";
        public const string FILE_TRACK_DATA_START_HEADER = "TRACKDATA";
        public const string FILE_CUSTOM_DATA_START_HEADER = "PAKPARTS";
        public const string FILE_DEMO_START_HEADER = "DEMOFILE";

        /// <summary>
        /// ReadHeaders rejects any major version above this one and uses lower versions to decide
        /// which fields exist.
        /// </summary>
        public const byte TRACK_MAJOR_VERSION = 11;
        public const byte TRACK_MINOR_VERSION = 1;
        /// <summary>
        /// Number of stacked layers per cell column; ReadTrack uses 3 instead for version 5 files.
        /// </summary>
        public const int GRID_MAX_STACK_HEIGHT = 4;
        public const byte GRID_SIZE_X = 16;
        public const byte GRID_SIZE_Z = 16;
        /// <summary>
        /// Byte length of the online ID; ReadTrack also uses half of it, 2, as the count of grid
        /// size bytes to skip.
        /// </summary>
        public const byte ID_LENGTH = 4;
        public const int ID_RANGE = 9;

        /// <summary>
        /// Null means SerializeTrack writes TRACK_MAJOR_VERSION; the value is static and persists
        /// until SetCompatibilityVersion is called again.
        /// </summary>
        static byte? majorCompatibilityVersion = null;

        static byte MajorVersion { get { return majorCompatibilityVersion ?? TRACK_MAJOR_VERSION; } }
        
        /// <summary>
        /// Decodes the headers of a track file
        /// </summary>
        /// <param name="binaryData">The binary array.</param>
        /// <returns> Decoded header data in form of TrackInfo object. This Includes track name, author name, track environment, light setting and guid id.</returns>
        public static TrackInfo ParseHeaders (byte[] binaryData)
        {
            using(MemoryStream memStream = new MemoryStream (binaryData))
            {
                using(BinaryReader br = new BinaryReader (memStream))
                {
                    // The magic is searched for rather than expected at offset 0, because other
                    // bytes such as the preview that SerializeTrack prepends may come first.
                    SeekTrackMastersHeader( br );

                    // Only the header is parsed; the grid, custom parts and demo are left unread.
                    return ReadHeaders ( br );
                }
            }
        }

        /// <summary>
        /// Decodes a whole track file
        /// </summary>
        /// <param name="binaryData">The binary array.</param>
        /// <returns> Decoded data in form of SerializationReadyTrack object, which contains the TrackInfo object and a list of TrackElement objects. </returns>
        public static SerializationReadyTrack DeserializeTrack (byte[] binaryData)
        {
			using(MemoryStream memStream = new MemoryStream (binaryData))
			{
				using(BinaryReader br = new BinaryReader (memStream))
				{
                    SeekTrackMastersHeader( br );

                    TrackInfo trackInfo = ReadHeaders ( br );
                    // For versions above 8, ReadHeaders has left the stream at the TRACKDATA
                    // marker, and ReadTrack consumes it.
                    List<TrackElement> trackElements = ReadTrack (br, trackInfo);

                    List<CustomTrackElement> customTrackElements = new List<CustomTrackElement>();
                    // Custom parts are read only when the version 11 flag is set; otherwise the
                    // list stays empty rather than null.
                    if( trackInfo.containsCustomTrackparts )
                    {
                        customTrackElements = ReadCustomTrack ( br, trackInfo );
                    }

                    byte[] bestDemo = null;
                    // A demo is attempted only when there is a best score holder, and it is read
                    // from wherever the previous section stopped.
                    if( !string.IsNullOrEmpty( trackInfo.BestScoreHolder ) )
                    {
                        bestDemo = ReadDemoFile ( br, trackInfo );
                    }

                    return new SerializationReadyTrack () { trackInfo = trackInfo, trackElements = trackElements, customTrackElements = customTrackElements, encryptedDemo = bestDemo };
                }
            }
        }

        /// <summary>
        /// Sets the static major version that SerializeTrack writes; passing null restores
        /// TRACK_MAJOR_VERSION. Reading is unaffected.
        /// </summary>
        public static void SetCompatibilityVersion ( byte? majorVersion )
        {
            majorCompatibilityVersion = majorVersion;
        }

        /// <summary>
        /// Returns the number of chars in the file deserialized
        /// </summary>
        /// <param name="br"></param>
        /// <returns>Number of deserialized bytes.</returns>
        /// <exception cref="DecodingErrorException"></exception>
        static long SeekTrackMastersHeader(BinaryReader br)
        {
            char[] header = FILE_MAGIC_HEADER.ToCharArray ();
            int j = 0;
            // j counts matched magic bytes; e.g. for input starting "TRT", T and R match, the
            // second T fails at position 3, stepping back 2 resumes at R, and the search carries
            // on from there.
            while (j != header.Length)
            {
                try
                {
                    if(Convert.ToChar(br.ReadByte()) == header[j])
                    {
                        ++j;
                    }
                    else
                    {
                        br.BaseStream.Position -= j; // look again from the byte after the partial match's start
                        j = 0;
                    }
                }
                catch(IOException e)
                {
                    // ReadByte past the end throws EndOfStreamException, an IOException, so a
                    // buffer without the magic surfaces as a DecodingErrorException.
                    throw new DecodingErrorException($"The save file does not contain a valid {FILE_MAGIC_HEADER} header after \n{e}");
                }
            }
            return br.BaseStream.Position;
        }

        /// <summary>
        /// Same backtracking search as SeekTrackMastersHeader, looking for the DEMOFILE marker
        /// instead.
        /// </summary>
        static long SeekDemoHeader(BinaryReader br)
        {
            char[] header = FILE_DEMO_START_HEADER.ToCharArray();
            int j = 0;
            while (j != header.Length)
            {
                try
                {
                    if (Convert.ToChar(br.ReadByte()) == header[j])
                    {
                        ++j;
                    }
                    else
                    {
                        br.BaseStream.Position -= j; // look again from the byte after the partial match's start
                        j = 0;
                    }
                }
                catch (IOException e)
                {
                    throw new DecodingErrorException($"The save file does not contain a valid {FILE_DEMO_START_HEADER} demo header. \n{e}");
                }
            }
            return br.BaseStream.Position;
        }
        #region Reading
        static TrackInfo ReadHeaders (BinaryReader br)
        {
            TrackInfo result;
            // Reading starts right after the magic, with the major version byte.
            byte version = br.ReadByte ();
            // Older versions are accepted and handled by the version checks below; a newer one
            // aborts before any other field is read.
            if(version > TRACK_MAJOR_VERSION)
            {
                throw new TrackVersionMismatchException ();
            }

            br.ReadByte();//reads minor version

            byte environment = br.ReadByte ();
            byte lightsetting = br.ReadByte ();

			// Defaults kept for files older than version 8, which lack these fields.
			DateTime createTime = DateTime.Now;
            bool isProtected = false;

            try
            {
                // ReadString expects a 7-bit encoded length prefix followed by UTF-8 bytes, as
                // BinaryWriter.Write(string) produces in SerializeTrack; Guid.Parse throws
                // FormatException on a malformed ID, which is caught below.
                result = new TrackInfo ()
                {
                    trackName = br.ReadString (),
                    author = br.ReadString (),
                    id = Guid.Parse (br.ReadString ()),
                    validity = (TrackInfo.EValidity)br.ReadByte (),
                    environment = (TrackInfo.EEnvironmentType)environment,
                    lightSetting = (TrackInfo.ELightSettingType)lightsetting,
                    version = version,
                    isProtected = isProtected,
					createTime = createTime
                };

                // Version 8 added protection, creation time and a single best time with its
                // holder. These are always read so the stream stays aligned, but the record is
                // kept only before version 10, where the leaderboard takes over.
                if(version >= 8)
                {
					result.isProtected = br.ReadBoolean();
					result.createTime = DateTime.FromBinary( br.ReadInt64() );
					double bestTimeFinish = br.ReadDouble();
					string bestScoreHolder = br.ReadString();

					if( version < 10 ) // the best score was not a leaderboard up until v10
					{
						result.AddRecord( new TrackInfo.Record( bestTimeFinish, bestScoreHolder ) );
					}
                }
                // From version 9 the online ID is exactly ID_LENGTH raw bytes, each appended as
                // one char; version 8 stored a length-prefixed string instead.
                if(version >= 9)
                {
                    for(int i = 0; i < ID_LENGTH; i++)
                    {
                        byte character = br.ReadByte ();
                        result.onlineID += Convert.ToChar (character).ToString ();
                    }
                }
                else if(version >= 8)
                {
                    br.ReadString(); // Read the previous OnlineID that was the best time holder
                }

                if(version >= 10)
                {
                    byte leaderboardLength = br.ReadByte();
                    // Capacity is never below the default length and grows to the stored count
                    // when the file holds more, so every record read fits.
                    TrackInfo.Leaderboard leaderboard = new TrackInfo.Leaderboard( Math.Max(leaderboardLength, TrackInfo.LEADERBOARD_DEFAULT_LENGTH ) );
                    result.leaderboard = leaderboard;
                    for (int i = 0; i < leaderboardLength; i++)
                    {
						result.AddRecord( new TrackInfo.Record
						(
							br.ReadDouble(),
							br.ReadString()
						) );
                    }
                }

                if( version >= 11 )
                {
                    // The version 11 flag that tells DeserializeTrack whether a PAKPARTS section
                    // follows the grid.
                    result.containsCustomTrackparts = br.ReadBoolean();
                    result.rotation = br.ReadByte();
                }
            }
            catch (FormatException)
            {
                // A malformed GUID or a truncated header yields a DAMAGED placeholder instead of
                // an exception, and any fields already read are discarded.
                result = new TrackInfo () { trackName = "???", author = "???", validity = TrackInfo.EValidity.DAMAGED, version = version};
            }
            catch (IOException)
            {
                result = new TrackInfo () { trackName = "???", author = "???", validity = TrackInfo.EValidity.DAMAGED, version = version};
            }

            // Checked after the try, so even a damaged file older than version 6 is reported as
            // WRONG_VERSION.
            if(version < 6)
            {
                result.validity = TrackInfo.EValidity.WRONG_VERSION;
            }

            //little hack, if it's a track of an older version, it won't contain track data starter, add it later at serialization
            if(version > 8) //after version 8 starts track data with a header so can compare
            {
                byte j = 0;
                // Same backtracking search as SeekTrackMastersHeader, but it stops at the end of
                // the stream instead of throwing, and each byte is decoded as UTF-8 before the
                // comparison.
                while(j < FILE_TRACK_DATA_START_HEADER.Length && br.BaseStream.Position < br.BaseStream.Length) //matching header, up to the end of a cut-off file
                {
                    if(Encoding.UTF8.GetString (new byte [] { br.ReadByte () })[0] == FILE_TRACK_DATA_START_HEADER[j])
                    {
                        j++;
                    }
                    else
                    {
                        br.BaseStream.Position -= j; // look again from the byte after the partial match's start
                        j = 0; // no match, keep looking for header!
                    }
                }

                // Stepping back by the marker length leaves the stream at the marker for ReadTrack
                // to consume; if the loop stopped at the end of a truncated file, it steps back
                // from the end instead.
                br.BaseStream.Seek (-FILE_TRACK_DATA_START_HEADER.Length, SeekOrigin.Current); // seek back to attach this header later in the serializer
            }
            return result;
        }

        static List<TrackElement> ReadTrack (BinaryReader br, TrackInfo decodedInfo)
        {
			List<TrackElement> result = new List<TrackElement>();
            // Version 5 grids have three layers; every other version is read with four.
            int gridHeight = GRID_MAX_STACK_HEIGHT;
            byte version = decodedInfo.version;
            if(version == 5)
            {
                gridHeight = 3;
            }

            int i = 0;
            int j = 0;
            int k = 0;

            try
            {
                if(version > 8)
                {
                    br.ReadBytes (Encoding.UTF8.GetBytes (FILE_TRACK_DATA_START_HEADER).Length); // eat track data header
                }

                // These two bytes are the X and Z sizes written by SerializeTrack; the grid is
                // always read as 16 by 16 regardless.
                br.ReadBytes (ID_LENGTH/2); // Eat the 2 grid size bytes at the track beginning

                // Cells are stored x-major, then by layer, then by z, two bytes each, e.g. 16*4*16
                // = 1024 pairs, or 2048 bytes, for a four-layer grid.
                for(i = 0; i < GRID_SIZE_X; i++)
                {
                    for(j = 0; j < gridHeight; j++)
                    {
                        for(k = 0; k < GRID_SIZE_Z; k++)
                        {
                            byte ID = br.ReadByte ();
                            byte rot = br.ReadByte ();
                            // ID 0 marks an empty cell and produces no element, so the list holds
                            // only occupied cells with their grid coordinates.
                            if(ID != 0)
                            {
                                result.Add (new TrackElement (ID, rot, i, j, k));
                            }
                        }
                    }
                }
            }
            catch(IOException e)
            {
                // i, j and k still hold the cell being read when the stream ran out, and the
                // message reports them.
                throw new DecodingErrorException ( "Error while reading the track file - gone out of range at positions " + i + ";" + j + ";" + k + "\nTrack version is " + decodedInfo.version + e);
            }

            return result;
        }

        static byte[] ReadDemoFile(BinaryReader br, TrackInfo decodedInfo)
        {
            // Fewer remaining bytes than the marker length means there is no demo section, and
            // null tells the caller so.
            if((br.BaseStream.Length - br.BaseStream.Position) < FILE_DEMO_START_HEADER.Length)
            {
                return null; // we have no best time info
            }

            // The marker is skipped by its length without being compared, so the demo must begin
            // exactly where the previous section ended.
            br.ReadBytes( Encoding.UTF8.GetBytes( FILE_DEMO_START_HEADER ).Length ); // eat demo header

            // A little-endian Int32 length, as BinaryWriter writes it in SerializeTrack.
            int span = br.ReadInt32();
            if( span < 0 )
            {
                throw new DecodingErrorException( $"The save file contains an invalid {FILE_DEMO_START_HEADER} length: {span}" );
            }

            long remaining = br.BaseStream.Length - br.BaseStream.Position;

            // A length beyond the remaining bytes is clamped; e.g. span 500 with 200 bytes left
            // returns those 200 bytes.
            return br.ReadBytes( (int)Math.Min( span, remaining ) ); // read number of bytes specified by span
        }

        static List<CustomTrackElement> ReadCustomTrack (BinaryReader br, TrackInfo decodedInfo)
        {
            List<CustomTrackElement> result = new List<CustomTrackElement>();
            // With too few bytes left for the marker, an empty list is returned rather than an
            // error.
            if((br.BaseStream.Length - br.BaseStream.Position) < FILE_CUSTOM_DATA_START_HEADER.Length)
            {
                return result; // we have no custom track info
            }

            // Custom data only appears from version 11, so four layers are always assumed.
            int gridHeight = GRID_MAX_STACK_HEIGHT;

            int i = 0;
            int j = 0;
            int k = 0;

            try
            {
                br.ReadBytes( Encoding.UTF8.GetBytes( FILE_CUSTOM_DATA_START_HEADER ).Length ); // eat custom data header

                for(i = 0; i < GRID_SIZE_X; i++)
                {
                    for(j = 0; j < gridHeight; j++)
                    {
                        for(k = 0; k < GRID_SIZE_Z; k++)
                        {
                            // Each cell holds a length-prefixed string ID and a rotation byte; an
                            // empty string marks an empty cell and is skipped.
                            string ID = br.ReadString();
                            byte rot = br.ReadByte();
                            if( !string.IsNullOrEmpty( ID ) )
                            {
                                result.Add( new CustomTrackElement( ID, rot, i, j, k ) );
                            }
                        }
                    }
                }
            }
            catch(IOException e)
            {
                throw new DecodingErrorException ( "Error while reading the track file - gone out of range at positions " + i + ";" + j + ";" + k + "\nTrack version is " + decodedInfo.version + e);
            }

            return result;
        }
        #endregion

        #region Serialization
        public static byte[] SerializeTrack( byte[] preview, SerializationReadyTrack trackData )
        {
            // The preview bytes come first and are left untouched; readers find the track by
            // searching for the magic after them.
            List<byte> result = new List<byte>( preview ); // Attach header at the beginning

            TrackInfo trackInfo = trackData.trackInfo;

			using( MemoryStream memStream = new MemoryStream() )
			{
				using( BinaryWriter bw = new BinaryWriter( memStream ) )
				{
					// Writing headers
					bw.Write( Encoding.UTF8.GetBytes( FILE_MAGIC_HEADER ) );
					// All header fields are written in the order ReadHeaders reads them for
					// version 11 and later.
					bw.Write( MajorVersion ); // Only serialize with latest version
					bw.Write( TRACK_MINOR_VERSION );// Minor version
					bw.Write( (byte)trackInfo.environment );
					bw.Write( (byte)trackInfo.lightSetting );
					bw.Write( trackInfo.trackName );
					bw.Write( trackInfo.author );
					bw.Write( trackInfo.id.ToString() );
					bw.Write( (byte)trackInfo.validity );
					bw.Write( trackInfo.isProtected );
					bw.Write( trackInfo.createTime.ToBinary() );
					bw.Write( trackInfo.BestFinishTime );
					bw.Write( trackInfo.BestScoreHolder );
					for( int j = 0; j < ID_LENGTH; j++ )
						{
							// Exactly ID_LENGTH bytes are written, padded with '\0' when the ID is
							// shorter; Convert.ToByte throws OverflowException for a char above
							// 255.
							byte idChar = Convert.ToByte( ( trackInfo.onlineID.Length > j) ? trackInfo.onlineID[j] : '\0');
							bw.Write( idChar );
						}

					// Only the non-empty scores are counted, and that many are written from the
					// start of the leaderboard.
					byte scoreCount = trackInfo.GetNonEmptyScoresCount();
					bw.Write( scoreCount );
					for(byte i = 0; i < scoreCount; i++)
					{
						TrackInfo.Record record = trackInfo.leaderboard[i];
						bw.Write( record.FinishTime );
						bw.Write( record.ScoreHolder );
					}
                    
                    // The flag is derived from the list itself, so it always agrees with whether a
                    // PAKPARTS section is written below.
                    bw.Write( trackData.customTrackElements.Count > 0 );
                    bw.Write( trackData.trackInfo.rotation );

					bw.Write( Encoding.UTF8.GetBytes( FILE_TRACK_DATA_START_HEADER ) );
					// These are the two bytes ReadTrack skips as grid size.
					bw.Write( GRID_SIZE_X );//size x
					bw.Write( GRID_SIZE_Z );//size z

					// Each element is written as an id and rotation pair in list order, with no
					// coordinates; ReadTrack assigns cells purely by position in the stream.
					foreach( TrackElement trackElement in trackData.trackElements )
					{
						bw.Write( trackElement.id );
						bw.Write( trackElement.rotation );
					}

                    if( trackData.customTrackElements.Count > 0 )
                    {
                        bw.Write( Encoding.UTF8.GetBytes( FILE_CUSTOM_DATA_START_HEADER ) );

                        foreach( CustomTrackElement trackElement in trackData.customTrackElements )
                        {
                            bw.Write( trackElement.id );
                            bw.Write( trackElement.rotation );
                        }
                    }

                    // The demo section is written only when demo bytes exist, prefixed by its
                    // length in bytes.
                    if( trackData.encryptedDemo != null )
                    {
						bw.Write( Encoding.UTF8.GetBytes( FILE_DEMO_START_HEADER ) );
						bw.Write( trackData.encryptedDemo.Length );
						bw.Write( trackData.encryptedDemo ); //span is encrypted trackdemo
					}

					// Written last; the readers in this class never look for it.
					bw.Write( Encoding.UTF8.GetBytes( FILE_MAGIC_FOOTER ) );

				}

				// The writer is disposed first, which flushes it, and MemoryStream.ToArray still
				// works on the closed stream.
				result.AddRange( memStream.ToArray() );
			}

			return result.ToArray();
        }
        #endregion
        #region Static extension methods for byte array manipulation
        /// <summary>
        /// Sets the track protection byte.
        /// </summary>
        /// <param name="trackBuffer">Decoded file buffer</param>
        /// <param name="isProtected">Value to feed</param>
        /// <returns>Modified version of the buffer.</returns>
        public static byte[] SetTrackProtection(this byte[] trackBuffer, bool isProtected)
        {
            long protectionBytePosition;
            using(MemoryStream memStream = new MemoryStream(trackBuffer))
            {
                using(BinaryReader br = new BinaryReader(memStream))
                {
                    SeekTrackMastersHeader( br );
                    br.ReadByte();
                    br.ReadByte();
                    br.ReadByte();
                    br.ReadByte();
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                    br.ReadByte();
                    // The walk mirrors ReadHeaders up to the validity byte, so this position is
                    // the version 8 protection flag.
                    protectionBytePosition = br.BaseStream.Position;
                }
            }
            // The caller's array is modified in place and also returned; in a buffer older than
            // version 8, a different field sits at this offset.
            trackBuffer[protectionBytePosition] = Convert.ToByte(isProtected);
            return trackBuffer;
        }
        /*
         Leaderboard Structure:
        byte bestTimeCount
        double[] bestTime / string[] bestNameholder
         */

        /// <summary>
        /// Replaces the leaderboard section of the buffer with the given leaderboard.
        /// </summary>
        /// <param name="trackBuffer"></param>
        /// <returns>Modified version of the buffer.</returns>
        public static byte[] GetWithReplacedLeaderboards(this byte[] trackBuffer, TrackInfo.Leaderboard leaderboard)
        {
            List<byte> result = new List<byte> ();

            using(MemoryStream memStream = new MemoryStream (trackBuffer))
            {
                using(BinaryReader br = new BinaryReader(memStream, Encoding.UTF8, true))
                {
                    // The header is walked to the end of the online ID, where version 10
                    // leaderboards begin; leaveOpen keeps the stream owned by the using block
                    // above.
                    SeekTrackMastersHeader( br );
                    br.ReadByte();  // Version
                    br.ReadByte();  // Minor version
                    br.ReadByte();
                    br.ReadByte();
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                    br.ReadByte(); //Validity

                    br.ReadBoolean();
                    br.ReadInt64();
                    br.ReadDouble();
                    br.ReadString();
					for( int i = 0; i < ID_LENGTH; i++ )
					{
							br.ReadByte();
					}

                    // Everything up to here, including any preview bytes before the magic, is
                    // copied unchanged.
                    result.AddRange (trackBuffer.Take ((int)br.BaseStream.Position));

                    {
                        // The old leaderboard is read only to move the stream past it.
                        int leaderboardLength = br.ReadByte ();
                        for(int i = 0; i < leaderboardLength; i++)
                        {
							br.ReadDouble();
                            br.ReadString ();
                        }
                    }

                    // Each record is written as an 8-byte double from BitConverter, then one
                    // length byte and the UTF-8 name; that single byte equals BinaryReader's 7-bit
                    // prefix for names under 128 bytes.
                    result.Add(leaderboard.Length);
                    for(byte i = 0; i < leaderboard.Length; i++)
                    {
                        TrackInfo.Record record = leaderboard [i];
                        result.AddRange(BitConverter.GetBytes( record.FinishTime ) );
                        byte[] scoreHolderBytes = Encoding.UTF8.GetBytes( record.ScoreHolder );
                        result.Add((byte)scoreHolderBytes.Length);
                        result.AddRange (scoreHolderBytes);
                    }
                    // The rest of the file after the old leaderboard follows unchanged, so the
                    // result can be longer or shorter than the input.
                    result.AddRange (trackBuffer.Skip ((int)br.BaseStream.Position).ToArray ());
                    trackBuffer = result.ToArray ();
                }
            }
            return trackBuffer;
        }
        #endregion

        #region Serialization helpers
        public static TrackInfo.Leaderboard MergeLeaderboards( params TrackInfo.Leaderboard[] leaderboards )
        {
            List<TrackInfo.Record> allRanks = new List<TrackInfo.Record>();
            TrackInfo.Leaderboard result = new TrackInfo.Leaderboard( TrackInfo.LEADERBOARD_DEFAULT_LENGTH );

			foreach(TrackInfo.Leaderboard leaderboard in leaderboards)
			{
				for(byte i = 0; i < leaderboard.Length; i++)
				{
					if (leaderboard[i].IsEmpty)
						continue;

					// Empty records are skipped, and a record is added only if no earlier one has
					// the same holder and exactly the same finish time.
					int foundIndex = allRanks.FindIndex( o => o.ScoreHolder == leaderboard[i].ScoreHolder && o.FinishTime == leaderboard[i].FinishTime );
							if(foundIndex < 0)
							{
						allRanks.Add( leaderboard[i] );
							}
						}
					}

            // OrderBy is stable, so equal times keep the order in which they were first seen; e.g.
            // boards [(9.0, A)] and [(9.0, A), (7.5, B)] merge to (7.5, B), (9.0, A).
            allRanks = allRanks.OrderBy ( o => o.FinishTime ).ToList ();

            // Only the fastest records that fit the default length are kept.
            for(int i = 0; i < Math.Min( TrackInfo.LEADERBOARD_DEFAULT_LENGTH, allRanks.Count ); i++)
            {
                result.AddRecord( allRanks[i] );
            }

            return result;
        }
        #endregion

        #region Utility Classes
        /// <summary>
        /// Raised for unreadable structure: a missing magic or demo header, a truncated grid, or a
        /// negative demo length.
        /// </summary>
        public class DecodingErrorException : Exception
    {
            public DecodingErrorException (string msg) : base (msg) { }
        }

        /// <summary>
        /// Thrown by ReadHeaders when the file's major version is newer than TRACK_MAJOR_VERSION.
        /// </summary>
        public class TrackVersionMismatchException : Exception
        {
        }
        #endregion
	}
}
