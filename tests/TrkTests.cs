/*
 * Builds .trk files byte by byte with Trk and runs them through the TRK converter into the shared
 * 16 x 4 x 16 grid. The tests check where pieces land and how their ids and rotations are
 * translated. They also cover how raised and unknown pieces are handled, how a small track is
 * centred, how arrivals are kept or dropped, and which files are refused. One test also passes the
 * converted track through the shared serializer and reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TrackMasters.Shared;
using Xunit;
using Converter = TrackMasters.TRK.TrackDecoder;

namespace TrackMasters.Tests
{
    public class TrkConverterTests
    {
        /// <summary>
        /// The reader puts any negative height on level 0, and each further 8 units of height is
        /// one level up.
        /// </summary>
        const int HEIGHT_GROUND = -1;

        /// <summary>A .trk file: the 32-byte header, then empty tiles but for the pieces given as (block, tile, height, id, rotation).</summary>
        static byte[] Trk(int size, int theme, int time, params (int block, int tile, float height, int id, int rotation)[] pieces)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // Twelve magic bytes plus five ints (version, file length, size, theme, time) make
                // the 32-byte header.
                bw.Write(Encoding.ASCII.GetBytes("LEGO MOTO\0\0\0"));
                foreach (int value in new[] { 5, 0x10028, size, theme, time })
                    bw.Write(value);
                // All 64 x 64 tiles of 16 bytes are written, 0x10000 bytes, though the reader only
                // visits the first 8 or 16 tiles of the first 8 or 16 blocks. Index i is block *
                // 64 + tile, the same order the reader seeks by.
                for (int i = 0; i < 64 * 64; i++)
                {
                    (int block, int tile, float height, int id, int rotation) piece = pieces.FirstOrDefault(p => p.block * 64 + p.tile == i);
                    // With no match, FirstOrDefault returns the all-default tuple, which is
                    // written as an empty tile: ground height, id -1, rotation 0.
                    bool empty = piece == default;
                    bw.Write(0);
                    bw.Write(empty ? HEIGHT_GROUND : piece.height);
                    bw.Write(empty ? -1 : piece.id);
                    bw.Write(empty ? 0 : piece.rotation);
                }
                // The trailing eight bytes bring the total to 0x20 + 0x10000 + 8 = 0x10028, the
                // length written in the header.
                bw.Write(0L);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// The converted grid has x outermost, then four levels of y, then z, so (x, y, z) sits at
        /// x * 64 + y * 16 + z.
        /// </summary>
        static TrackElement At(List<TrackElement> grid, int x, int y, int z) => grid[x * 64 + y * 16 + z];

        static (int, int) IdAndRotation(TrackElement element) => (element.id, element.rotation);

        [Fact]
        public void ConvertsABigTrackAndWritesIt()
        {
            List<string> log = new List<string>();
            byte[] trk = Trk(1, 1, 1,
                (14, 5, HEIGHT_GROUND, 1, 0),   // straight road
                (10, 8, HEIGHT_GROUND, 4, 2),   // 2x2 piece at 180 degrees, shifted by -1 on x and z
                (3, 3, 16, 1, 0),               // road on level 2
                (0, 15, 8, 11, 0));             // piece with no equivalent, on level 1

            SerializationReadyTrack track = Converter.DeserializeTrack(trk, "Jungle run", log.Add);
            List<TrackElement> grid = track.trackElements;

            Assert.Equal(1024, grid.Count);
            // Block 14 lands at x 15 - 14 = 1 and tile 5 at z 5, and the straight road becomes id
            // 3 with rotation 3.
            Assert.Equal((3, 3), IdAndRotation(At(grid, 1, 0, 5)));
            // The 2x2 piece from block 10, tile 8 would sit at x 5, z 8, but is moved one step
            // down on both axes to (4, 0, 7), leaving (5, 0, 8) empty.
            Assert.Equal((7, 3), IdAndRotation(At(grid, 4, 0, 7)));
            Assert.Equal(0, At(grid, 5, 0, 8).id);
            // The road at height 16 is on level 2, and the two levels under it are filled with id
            // 6. The unknown piece on level 1 becomes empty yet still has id 6 beneath it, giving
            // six filled cells in all.
            Assert.Equal((3, 6, 6), (At(grid, 12, 2, 3).id, At(grid, 12, 1, 3).id, At(grid, 12, 0, 3).id));
            Assert.Equal((0, 6), (At(grid, 15, 1, 15).id, At(grid, 15, 0, 15).id));
            Assert.Equal(6, grid.Count(e => e.id != 0));
            // Unknown pieces are reported through the log callback with the coordinates they would
            // have had.
            Assert.Contains("MISSING corresponding element for XID 11 AT x15  y1   z15 ", log);
            Assert.Equal(("Jungle run", TrackInfo.EEnvironmentType.Alpine, TrackInfo.ELightSettingType.NIGHT, TrackInfo.EValidity.VALID),
                (track.trackInfo.trackName, track.trackInfo.environment, track.trackInfo.lightSetting, track.trackInfo.validity));

            // After serializing, only filled cells are expected back, in the same order and at the
            // same grid index.
            SerializationReadyTrack read = Shared.TrackDecoder.DeserializeTrack(Shared.TrackDecoder.SerializeTrack(new byte[0], track));
            Assert.Equal(TrackInfo.EEnvironmentType.Alpine, read.trackInfo.environment);
            Assert.Equal(grid.Select((e, i) => (e.id, e.rotation, i)).Where(e => e.id != 0),
                read.trackElements.Select(e => (e.id, e.rotation, e.x * 64 + e.y * 16 + e.z)));
        }

        [Fact]
        public void CentresASmallTrack()
        {
            List<TrackElement> grid = Converter.DeserializeTrack(Trk(0, 2, 0, (0, 0, HEIGHT_GROUND, 1, 0), (7, 7, HEIGHT_GROUND, 1, 0)), "Small", s => { }).trackElements;

            // A small track's 8 x 8 tiles are placed inside the big grid: block 0, tile 0 lands at
            // x 12, z 3, and block 7, tile 7 at x 5, z 10. Nothing may lie outside x 3 to 12 or z
            // 3 to 12.
            Assert.Equal((3, 3), (At(grid, 12, 0, 3).id, At(grid, 5, 0, 10).id));
            Assert.All(grid.Where(e => e.x < 3 || e.z < 3 || e.x >= 13 || e.z >= 13), e => Assert.Equal(0, e.id));
            TrackInfo info = Converter.ParseHeaders(Trk(0, 2, 0), "Small");
            // Theme 2 is expected as Radio and time 0 as DAY.
            Assert.Equal((TrackInfo.EEnvironmentType.Radio, TrackInfo.ELightSettingType.DAY), (info.environment, info.lightSetting));
        }

        [Fact]
        public void AnArrivalTakesTheStraightRoadBesideItOrIsRemoved()
        {
            List<TrackElement> grid = Converter.DeserializeTrack(Trk(1, 0, 0,
                (12, 0, HEIGHT_GROUND, 0, 1),   // arrival at x 3, facing x + 1
                (11, 0, HEIGHT_GROUND, 1, 0),   // straight road at x 4
                (7, 8, HEIGHT_GROUND, 0, 1)),   // arrival at x 8 with nothing beside it
                "Arrivals", s => { }).trackElements;

            // The arrival at x 3 is dropped, and the straight road at x 4 beside it becomes id 1
            // with rotation 0, unlike an ordinary straight road, which becomes id 3. The arrival
            // at x 8 has no road beside it and is removed, leaving one filled cell.
            Assert.Equal((1, 0), IdAndRotation(At(grid, 4, 0, 0)));
            Assert.Equal((0, 0), (At(grid, 3, 0, 0).id, At(grid, 8, 0, 8).id));
            Assert.Single(grid, e => e.id != 0);
        }

        [Fact]
        public void RefusesAFileThatIsNotATrkAndAPieceOutsideTheGrid()
        {
            // A file without the LEGO MOTO magic is refused with the shared
            // DecodingErrorException. So is a piece at height 32, which would be level 4, beyond
            // the grid's levels 0 to 3.
            Assert.Throws<Shared.TrackDecoder.DecodingErrorException>(() => Converter.DeserializeTrack(Encoding.ASCII.GetBytes("TRACKMASTERS"), "Not a trk", s => { }));
            Assert.Throws<Shared.TrackDecoder.DecodingErrorException>(() => Converter.DeserializeTrack(Trk(1, 0, 0, (4, 4, 32, 1, 0)), "Too high", s => { }));
        }
    }
}
