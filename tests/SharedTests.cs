/*
 * Exercises the shared track format end to end. MakeTrack builds one fixed sample, Written
 * serializes it behind a short preview prefix, and the TrackDecoder tests read it back through
 * ParseHeaders or DeserializeTrack, or edit the written bytes first. Header builds raw headers of
 * older or broken versions by hand to check how each is judged. TrackInfoTests cover leaderboard
 * ordering, formatting and merging on their own. EncrypterTests round-trip a string through
 * Encrypter under fresh and imported keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TrackMasters.Shared;
using TrackMasters.Shared.Encryption;
using Xunit;

// Encrypter and TrackDecoder.SetCompatibilityVersion keep static state that SerializeTrack and Decrypt read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackMasters.Tests
{
    public class TrackDecoderTests
    {
        /// <summary>
        /// Fixed id, creation time and demo bytes, so the round-trip tests can compare what is read
        /// back with exact values.
        /// </summary>
        static readonly Guid ID = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        static readonly DateTime CREATED = new DateTime(2024, 5, 6, 7, 8, 9);
        static readonly byte[] DEMO = { 9, 8, 7, 6 };

        /// <summary>A full 16x4x16 grid with a column of pieces at x 2, z 5, one custom part, two scores and a demo.</summary>
        internal static SerializationReadyTrack MakeTrack()
        {
            // Both lists get 16 x 4 x 16 = 1024 entries, with empty cells given id 0 or an empty
            // string. The tests expect DeserializeTrack to return only the filled ones.
            List<TrackElement> elements = new List<TrackElement>();
            List<CustomTrackElement> customElements = new List<CustomTrackElement>();
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 4; y++)
                    for (int z = 0; z < 16; z++)
                    {
                        // Only the column at x 2, z 5 is filled: y 0 to 3 get ids 3 to 6, and z %
                        // 4 gives rotation 1 for z 5. This yields the (3, 1, 2, 0, 5) to (6, 1, 2,
                        // 3, 5) tuples checked after decoding.
                        elements.Add(new TrackElement((byte)(x == 2 && z == 5 ? y + 3 : 0), (byte)(z % 4), x, y, z));
                        // Exactly one custom part, at (7, 1, 9) with rotation 3, so
                        // containsCustomTrackparts reads back true and a single custom element
                        // survives decoding.
                        customElements.Add(new CustomTrackElement(x == 7 && y == 1 && z == 9 ? "pak/loop" : "", 3, x, y, z));
                    }
            TrackInfo info = new TrackInfo()
            {
                trackName = "Canyon", author = "Ada", id = ID, environment = TrackInfo.EEnvironmentType.DESERT,
                lightSetting = TrackInfo.ELightSettingType.NOON, validity = TrackInfo.EValidity.VALID,
                createTime = CREATED, onlineID = "AB12", rotation = 2
            };
            // The slower time is added first, yet the tests expect Cal then Bea back, since the
            // leaderboard keeps times in ascending order.
            info.AddRecord(new TrackInfo.Record(61000, "Bea"));
            info.AddRecord(new TrackInfo.Record(59000, "Cal"));
            return new SerializationReadyTrack() { trackInfo = info, trackElements = elements, customTrackElements = customElements, encryptedDemo = DEMO };
        }

        /// <summary>
        /// Three bytes sit in front of the header as a preview, so every read must find the header
        /// after unrelated leading bytes.
        /// </summary>
        static byte[] Written(SerializationReadyTrack track) => TrackDecoder.SerializeTrack(new byte[] { 0x89, 0x50, 0x4E }, track);

        /// <summary>
        /// The leaderboard has fixed-length slots with unused ones marked IsEmpty, so those are
        /// filtered out before names are compared.
        /// </summary>
        static IEnumerable<string> Holders(TrackInfo.Leaderboard leaderboard) => leaderboard.Where(r => !r.IsEmpty).Select(r => r.ScoreHolder);

        [Fact]
        public void ParseHeadersReadsWhatSerializeTrackWrote()
        {
            TrackInfo info = TrackDecoder.ParseHeaders(Written(MakeTrack()));

            Assert.Equal(("Canyon", "Ada", ID, "AB12"), (info.trackName, info.author, info.id, info.onlineID));
            Assert.Equal((TrackInfo.EEnvironmentType.DESERT, TrackInfo.ELightSettingType.NOON, TrackInfo.EValidity.VALID), (info.environment, info.lightSetting, info.validity));
            // With no compatibility version set, the written version is TRACK_MAJOR_VERSION, and
            // protection stays off until SetTrackProtection is called.
            Assert.Equal((TrackDecoder.TRACK_MAJOR_VERSION, false, CREATED, true, (byte)2), (info.version, info.isProtected, info.createTime, info.containsCustomTrackparts, info.rotation));
            Assert.Equal(new[] { "Cal", "Bea" }, Holders(info.leaderboard));
            // a preview that ends with the header's first letter
            Assert.Equal("Canyon", TrackDecoder.ParseHeaders(TrackDecoder.SerializeTrack(Encoding.ASCII.GetBytes("PNGT"), MakeTrack())).trackName);
        }

        /// <summary>
        /// Writes a header by hand: junk bytes, the magic text, then four version bytes whose first
        /// is the major version. After that come whatever fields the caller writes, strings being
        /// BinaryWriter's length-prefixed form.
        /// </summary>
        static byte[] Header(byte version, Action<BinaryWriter> fields)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(Encoding.UTF8.GetBytes("junk" + TrackDecoder.FILE_MAGIC_HEADER));
                bw.Write(new byte[] { version, 0, 1, 2 });
                fields(bw);
            }
            return ms.ToArray();
        }

        [Fact]
        public void ParseHeadersFollowsTheRulesOfEachVersion()
        {
            // A version 8 header stores one best time and holder instead of a leaderboard. The
            // trailing D4 string is expected not to become the online id, which reads as empty,
            // and environment byte 0 is expected to read as DESERT.
            TrackInfo v8 = TrackDecoder.ParseHeaders(Header(8, bw =>
            {
                bw.Write("Old"); bw.Write("Ann"); bw.Write(ID.ToString()); bw.Write((byte)0);
                bw.Write(true); bw.Write(CREATED.ToBinary()); bw.Write(42000d); bw.Write("Dan"); bw.Write("D4");
            }));
            Assert.Equal(("Old", TrackInfo.EEnvironmentType.DESERT, true, CREATED, "Dan", 42000d, ""),
                (v8.trackName, v8.environment, v8.isProtected, v8.createTime, v8.BestScoreHolder, v8.BestFinishTime, v8.onlineID));

            // Version 5 is too old: the header still parses but is marked WRONG_VERSION instead of
            // throwing.
            TrackInfo v5 = TrackDecoder.ParseHeaders(Header(5, bw => { bw.Write("Older"); bw.Write("Ann"); bw.Write(ID.ToString()); bw.Write((byte)0); }));
            Assert.Equal(TrackInfo.EValidity.WRONG_VERSION, v5.validity);

            // A header cut off after the name is reported as DAMAGED rather than thrown, for
            // version 8 and version 11 alike. Version 12 throws TrackVersionMismatchException, and
            // bytes without the magic header throw DecodingErrorException.
            Assert.Equal(TrackInfo.EValidity.DAMAGED, TrackDecoder.ParseHeaders(Header(8, bw => bw.Write("Cut"))).validity);
            Assert.Equal(TrackInfo.EValidity.DAMAGED, TrackDecoder.ParseHeaders(Header(11, bw => bw.Write("Cut"))).validity);
            Assert.Throws<TrackDecoder.TrackVersionMismatchException>(() => TrackDecoder.ParseHeaders(Header(12, bw => { })));
            Assert.Throws<TrackDecoder.DecodingErrorException>(() => TrackDecoder.ParseHeaders(Encoding.UTF8.GetBytes("TRACK, but no header")));
        }

        [Fact]
        public void DeserializeTrackDecodesPiecesCustomPartsAndDemo()
        {
            SerializationReadyTrack track = TrackDecoder.DeserializeTrack(Written(MakeTrack()));

            Assert.Equal(new[] { (3, 1, 2, 0, 5), (4, 1, 2, 1, 5), (5, 1, 2, 2, 5), (6, 1, 2, 3, 5) },
                track.trackElements.Select(e => ((int)e.id, (int)e.rotation, e.x, e.y, e.z)));
            CustomTrackElement part = Assert.Single(track.customTrackElements);
            Assert.Equal(("pak/loop", 3, 7, 1, 9), (part.id, (int)part.rotation, part.x, part.y, part.z));
            Assert.Equal(DEMO, track.encryptedDemo);
        }

        [Fact]
        public void SerializeTrackWritesTheCompatibilityVersion()
        {
            SerializationReadyTrack written = MakeTrack();
            // Custom parts are removed before writing as version 9. The online id, best holder,
            // four pieces and demo are still expected to survive.
            written.customTrackElements.Clear();
            TrackDecoder.SetCompatibilityVersion(9);
            try
            {
                SerializationReadyTrack track = TrackDecoder.DeserializeTrack(Written(written));
                Assert.Equal((9, "AB12", "Cal", 4), (track.trackInfo.version, track.trackInfo.onlineID, track.trackInfo.BestScoreHolder, track.trackElements.Count));
                Assert.Equal(DEMO, track.encryptedDemo);
            }
            finally
            {
                // The version is static state read by SerializeTrack, so it is reset to null even
                // when an assertion fails, letting later tests write the major version again.
                TrackDecoder.SetCompatibilityVersion(null);
            }
        }

        [Fact]
        public void SetTrackProtectionChangesTheFlagInPlace()
        {
            // Both calls act on the same array, so the second also shows the flag can be cleared
            // after being set.
            byte[] file = Written(MakeTrack());
            Assert.True(TrackDecoder.ParseHeaders(file.SetTrackProtection(true)).isProtected);
            Assert.False(TrackDecoder.ParseHeaders(file.SetTrackProtection(false)).isProtected);
        }

        [Fact]
        public void GetWithReplacedLeaderboardsSwapsTheScores()
        {
            // Times 47000 and 45000 are added slower first, so the expected order Eve, Fay also
            // checks sorting. The track's pieces, name and demo must be untouched by the swap.
            TrackInfo.Leaderboard leaderboard = new TrackInfo.Leaderboard(TrackInfo.LEADERBOARD_DEFAULT_LENGTH);
            leaderboard.AddRecord(new TrackInfo.Record(47000, "Fay"));
            leaderboard.AddRecord(new TrackInfo.Record(45000, "Eve"));

            SerializationReadyTrack track = TrackDecoder.DeserializeTrack(Written(MakeTrack()).GetWithReplacedLeaderboards(leaderboard));

            Assert.Equal(new[] { "Eve", "Fay" }, Holders(track.trackInfo.leaderboard));
            Assert.Equal((4, "Canyon"), (track.trackElements.Count, track.trackInfo.trackName));
            Assert.Equal(DEMO, track.encryptedDemo);
        }

        [Fact]
        public void MakeChecksumFollowsThePieces()
        {
            SerializationReadyTrack track = MakeTrack();
            string checksum = track.MakeChecksum();

            // The digest is 64 upper-case hex digits, and two separately built tracks give the
            // same value, so it depends on content only.
            Assert.Matches("^[0-9A-F]{64}$", checksum);
            Assert.Equal(checksum, MakeTrack().MakeChecksum());
            // Removing the one custom part must change the checksum, and so must then changing the
            // piece at (0, 0, 0) from id 0 to 9.
            track.customTrackElements.Clear();
            string withoutCustomParts = track.MakeChecksum();
            Assert.NotEqual(checksum, withoutCustomParts);
            track.trackElements[0].id = 9;
            Assert.NotEqual(withoutCustomParts, track.MakeChecksum());
        }
    }

    public class TrackInfoTests
    {
        [Fact]
        public void LeaderboardKeepsScoresSorted()
        {
            TrackInfo info = new TrackInfo() { trackName = "Canyon", author = "Ada", onlineID = "AB12" };
            // AddRecord returns the slot the record lands in. 50000 goes to 0, 40000 takes 0 ahead
            // of it, 60000 lands at 2 behind both, and 45000 slots in at 1.
            Assert.Equal(0, info.AddRecord(new TrackInfo.Record(50000, "Bea")));
            Assert.Equal(0, info.AddRecord(new TrackInfo.Record(40000, "Ann")));
            Assert.Equal(2, info.AddRecord(new TrackInfo.Record(60000, "Cal")));
            Assert.Equal(1, info.AddRecord(new TrackInfo.Record(45000, "Dan")));

            Assert.Equal((40000d, "Ann", (byte)4), (info.BestFinishTime, info.BestScoreHolder, info.GetNonEmptyScoresCount()));
            Assert.Equal(new TrackInfo.Record(60000, "Cal"), info.GetLastNonEmptyRecord());
            // The default length is more than four, so the last slot is still empty while
            // GetLastNonEmptyRecord returns Cal.
            Assert.True(info.LastRecord.IsEmpty);
            // Times are milliseconds shown as minutes, seconds and milliseconds, so 60000 prints
            // as 01:00:000.
            Assert.Equal("#1 Ann (00:40:000)\n#2 Dan (00:45:000)\n#3 Bea (00:50:000)\n#4 Cal (01:00:000)", info.leaderboard.ToString());
            Assert.Equal(("[Ann] (00:40:000)", "[EMPTY RECORD]"), (info.leaderboard[0].ToString(), info.LastRecord.ToString()));
            // A TrackInfo with no id, environment, light or version set prints Guid.Empty,
            // CITY/DAY and version 0. The creation time at the end is not compared.
            Assert.StartsWith($"Canyon:{Guid.Empty}[AB12] by Ada (CITY/DAY) - version 0 - created ", info.ToString());

            info.ClearLeaderboard();
            // An emptied board reports positive infinity as its best time and zero scores.
            Assert.Equal((double.PositiveInfinity, (byte)0), (info.BestFinishTime, info.GetNonEmptyScoresCount()));
        }

        [Fact]
        public void MergeLeaderboardsKeepsTheBestDistinctScores()
        {
            // Bea at 1000 is in two boards but is expected only once. The merge sorts all times
            // ascending and keeps ten, so P7 to P9 at 5007 to 5009 fall off.
            TrackInfo.Leaderboard first = new TrackInfo.Leaderboard(10), second = new TrackInfo.Leaderboard(10), third = new TrackInfo.Leaderboard(10);
            first.AddRecord(new TrackInfo.Record(3000, "Ann"));
            first.AddRecord(new TrackInfo.Record(1000, "Bea"));
            second.AddRecord(new TrackInfo.Record(1000, "Bea"));
            second.AddRecord(new TrackInfo.Record(2000, "Cal"));
            for (int i = 0; i < 10; i++)
                third.AddRecord(new TrackInfo.Record(5000 + i, "P" + i));

            TrackInfo.Leaderboard merged = TrackDecoder.MergeLeaderboards(first, second, third);

            Assert.Equal(new[] { "Bea", "Cal", "Ann", "P0", "P1", "P2", "P3", "P4", "P5", "P6" }, merged.Select(r => r.ScoreHolder));
        }
    }

    public class EncrypterTests
    {
        const string SECRET = "lap 1:02.345";

        [Fact]
        public void EncryptsAndDecryptsWithANewOrImportedKey()
        {
            // Initialize with no arguments creates a fresh key, and Serialize exports it. Passing
            // that key back to Initialize with false, after a second fresh key, restores
            // decryption of the earlier bytes.
            Encrypter.Initialize();
            byte[] encrypted = SECRET.Encrypt();
            Assert.Equal(SECRET, encrypted.Decrypt());

            string key = Encrypter.Serialize();
            Encrypter.Initialize();
            Encrypter.Initialize(key, false);
            Assert.Equal(SECRET, encrypted.Decrypt());
        }

        [Fact]
        public void RefusesToDecryptReadOnlyOrUnderAnotherKey()
        {
            Encrypter.Initialize();
            byte[] encrypted = SECRET.Encrypt();
            string key = Encrypter.Serialize();

            // A fresh key makes the earlier bytes throw WrongKeyException. Importing the same key
            // without the false argument still refuses to decrypt, throwing
            // ConfigurationMismatchException instead.
            Encrypter.Initialize();
            Assert.Throws<Encrypter.WrongKeyException>(() => encrypted.Decrypt());
            Encrypter.Initialize(key);
            Assert.Throws<Encrypter.ConfigurationMismatchException>(() => encrypted.Decrypt());
        }
    }
}
