/*
 * Cuts the first 220 ms from a PCM WAVE file and returns the cut as a new minimal WAVE file. The
 * input is walked chunk by chunk to find "fmt " and "data". For 16-bit audio, the last 5 ms of the
 * cut are faded linearly toward silence, and then a header and the samples are written out.
 */
namespace Evvilio.Client;

internal static class SoundAssets
{
    public static byte[] FirstDiceClatter(byte[] wave)
    {
        using var stream = new MemoryStream(wave, false);
        using var input = new BinaryReader(stream, System.Text.Encoding.ASCII, true);
        if (new string(input.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF header.");
        // Skips the RIFF size field; the chunk loop is bounded by the stream length instead.
        input.ReadInt32();
        if (new string(input.ReadChars(4)) != "WAVE") throw new InvalidDataException("Missing WAVE header.");
        byte[]? format = null, data = null;
        // Each chunk starts with an 8-byte header (4-char id, little-endian size); a later
        // duplicate "fmt " or "data" chunk overwrites an earlier one.
        while (stream.Position + 8 <= stream.Length)
        {
            var id = new string(input.ReadChars(4));
            var size = input.ReadInt32();
            if (size < 0 || stream.Position + size > stream.Length)
                throw new InvalidDataException("Invalid WAVE chunk.");
            var bytes = input.ReadBytes(size);
            if (id == "fmt ") format = bytes;
            if (id == "data") data = bytes;
            // RIFF pads odd-sized chunks to an even length, so the pad byte is skipped to reach
            // the next header.
            if ((size & 1) == 1 && stream.Position < stream.Length) stream.Position++;
        }
        // Format tag 1 means uncompressed PCM; the fields read below sit at offsets 8 (byte rate),
        // 12 (block align) and 14 (bits per sample).
        if (format is null || format.Length < 16 || data is null || BitConverter.ToInt16(format, 0) != 1)
            throw new InvalidDataException("PCM WAVE is required.");
        var byteRate = BitConverter.ToInt32(format, 8);
        var blockAlign = BitConverter.ToInt16(format, 12);
        // 220 ms of bytes, rounded down to whole frames and capped at the data size: a byte rate
        // of 2000 and block align of 2 give 440 / 2 * 2 = 440.
        var requested = Math.Min(data.Length, (int)(byteRate * 0.22) / blockAlign * blockAlign);
        if (BitConverter.ToInt16(format, 14) == 16)
        {
            // The fade spans 5 ms (byte rate / 200) in whole frames: 2000 / 200 = 10 bytes, which
            // is five 16-bit samples.
            var fade = Math.Min(requested, byteRate / 200 / blockAlign * blockAlign);
            for (var offset = requested - fade; offset + 1 < requested; offset += 2)
            {
                // Gain falls with byte distance to the cut: with requested 440 and fade 10, offset
                // 430 keeps full level and offset 438 is scaled by 0.2. ReadBytes returned a new
                // array, so the caller's bytes are untouched.
                var sample = (short)(BitConverter.ToInt16(data, offset) * (requested - offset) / (double)fade);
                BitConverter.TryWriteBytes(data.AsSpan(offset, 2), sample);
            }
        }
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // Counts everything after this field: "WAVE" plus the 24-byte fmt chunk plus the 8-byte
        // data header make 36, then the samples follow.
        writer.Write(36 + requested);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        // Only the 16 basic fmt bytes are copied, so any extension bytes in the input's fmt chunk
        // are dropped.
        writer.Write(format, 0, 16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(requested);
        writer.Write(data, 0, requested);
        return output.ToArray();
    }

    /// <summary>
    /// Builds 300 mono 16-bit samples at 1000 samples per second; the first 240 have value 1000 and
    /// the rest have value 30000.
    /// </summary>
    public static void SelfTest()
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, System.Text.Encoding.ASCII, true))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(636);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
            writer.Write((short)1); writer.Write((short)1); writer.Write(1000);
            writer.Write(2000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(600);
            for (var i = 0; i < 300; i++) writer.Write((short)(i < 240 ? 1000 : 30000));
        }
        var cue = FirstDiceClatter(memory.ToArray());
        // 440 data bytes plus the 44-byte header make 484, and the RIFF size is 36 + 440 = 476;
        // all 220 kept samples come from the part with value 1000.
        if (cue.Length != 484 || BitConverter.ToInt32(cue, 40) != 440 || BitConverter.ToInt32(cue, 4) != 476)
            throw new InvalidOperationException("Single dice cue has incorrect frame count or RIFF lengths.");
        for (var offset = 44; offset < cue.Length; offset += 2)
            if (Math.Abs(BitConverter.ToInt16(cue, offset)) > 1000)
                throw new InvalidOperationException("Later clatter leaked into the cue.");
        var rejected = false;
        // Four bytes cannot hold a RIFF header; either exception type counts as rejection.
        try { FirstDiceClatter([0, 1, 2, 3]); }
        catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException) { rejected = true; }
        if (!rejected) throw new InvalidOperationException("Malformed sound was accepted.");
    }
}
