// Stand-in for the LSRutil library's .trk reader, which no registry serves: reads the layout set out
// in shared/lsr-trk-format.md, with only the member that TrackMasters.TRK calls.
using System.IO;
using System.Text;

namespace LSRutil.TRK
{
    public class TrkReader
    {
        const string MAGIC = "LEGO MOTO";
        const int MAGIC_LENGTH = 12, HEADER_LENGTH = 0x20, TILE_LENGTH = 16, TILES_PER_BLOCK = 64, LEVEL_HEIGHT = 8;

        /// <exception cref="InvalidDataException">The stream is not a .trk file, or is cut short.</exception>
        public Track ReadTrack(Stream stream)
        {
            using (BinaryReader br = new BinaryReader(stream, Encoding.ASCII, true))
            {
                try
                {
                    string magic = Encoding.ASCII.GetString(br.ReadBytes(MAGIC_LENGTH)).TrimEnd('\0');
                    if (magic != MAGIC)
                        throw new InvalidDataException($"Not a .trk file: it starts with '{magic}' instead of '{MAGIC}'");

                    br.ReadInt32(); // file version
                    br.ReadInt32(); // file length
                    Track track = new Track()
                    {
                        size = (Track.TrackSize)br.ReadInt32(),
                        theme = (Track.TrackTheme)br.ReadInt32(),
                        time = br.ReadInt32()
                    };

                    int cells = track.size == Track.TrackSize.SMALL ? 8 : 16;
                    for (int block = 0; block < cells; block++)
                        for (int tile = 0; tile < cells; tile++)
                        {
                            long pos = HEADER_LENGTH + (block * TILES_PER_BLOCK + tile) * TILE_LENGTH;
                            stream.Seek(pos, SeekOrigin.Begin);
                            br.ReadInt32(); // unknown
                            float height = br.ReadSingle();
                            int piece = br.ReadInt32();
                            track.elements.Add(new TrackElement()
                            {
                                X = block,
                                Y = height < 0 ? 0 : (int)(height / LEVEL_HEIGHT),
                                Z = tile,
                                id = piece,
                                xid = piece,
                                rotation = (TrackElement.TrackRotation)br.ReadInt32(),
                                pos = pos
                            });
                        }
                    return track;
                }
                catch (EndOfStreamException e)
                {
                    throw new InvalidDataException("The .trk file is cut short", e);
                }
            }
        }
    }
}
