// The short example: converts a stunt-rally .trk file, writes it as a track file, then reads that file back.
using System;
using System.IO;
using TrackMasters.Shared;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- INPUT.trk OUTPUT.track");
    return 2;
}

try
{
    SerializationReadyTrack converted = TrackMasters.TRK.TrackDecoder.DeserializeTrack(File.ReadAllBytes(args[0]), Path.GetFileNameWithoutExtension(args[0]));
    File.WriteAllBytes(args[1], TrackDecoder.SerializeTrack(new byte[0], converted));

    SerializationReadyTrack track = TrackDecoder.DeserializeTrack(File.ReadAllBytes(args[1]));
    Console.WriteLine(track.trackInfo);
    Console.WriteLine($"{track.trackElements.Count} pieces");
    return 0;
}
catch (TrackDecoder.DecodingErrorException e)
{
    Console.Error.WriteLine($"Cannot convert {args[0]}: {e.Message}");
    return 1;
}
