/*
 * Converts between WAV files and the 8 kHz µ-law byte stream used for telephone audio. ToWave
 * decodes each µ-law byte to a 16-bit sample behind a fixed 44-byte PCM header. ReadPcmu walks the
 * RIFF chunks to find the format and the data, averages all channels into mono, resamples to 8 kHz
 * and encodes each sample with G711.ToMu.
 */
using System.Text;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// WAV files to and from telephone audio (G.711 µ-law, 8 kHz, mono). ToWave writes 16-bit PCM, because
/// SoundPlayer plays only PCM; ReadPcmu accepts PCM (8/16-bit), µ-law and A-law at any rate and channel count.
/// </summary>
internal static class WaveAudio
{
    public static byte[] ToWave(byte[] pcmu)
    {
        using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
        // Both size fields count two output bytes per µ-law input byte. For example, 24000 input
        // bytes give 48000 data bytes and a RIFF size of 48036.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcmu.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcmu.Length * 2);
        foreach (var b in pcmu) w.Write(G711.FromMu(b));
        return ms.ToArray();
    }

    public static byte[] ReadPcmu(byte[] wave)
    {
        if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
            throw new InvalidOperationException("Keine WAV-Datei.");
        int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataLength = 0;
        for (int at = 12; at + 8 <= wave.Length;)
        {
            string id = Encoding.ASCII.GetString(wave, at, 4); int size = BitConverter.ToInt32(wave, at + 4);
            // A negative size ends the walk before any data chunk is found, so the file is
            // rejected below.
            if (size < 0) break;
            if (id == "fmt " && size >= 16) { format = BitConverter.ToUInt16(wave, at + 8); channels = BitConverter.ToUInt16(wave, at + 10); rate = BitConverter.ToInt32(wave, at + 12); bits = BitConverter.ToUInt16(wave, at + 22); }
            // WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its sub-format GUID.
            if (id == "fmt " && format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(wave, at + 32);
            if (id == "data") { dataAt = at + 8; dataLength = Math.Min(size, wave.Length - dataAt); break; }
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            at += 8 + size + (size & 1);
        }
        int width = format is 6 or 7 ? 1 : bits / 8;
        if (dataAt < 0 || channels < 1 || rate < 1000 || !(format == 1 && bits is 8 or 16 || format is 6 or 7 && bits == 8))
            throw new InvalidOperationException("WAV-Format wird nicht unterstützt. Bitte PCM (8/16 Bit), µ-law oder A-law verwenden.");
        // A trailing partial frame is dropped. For example, 16-bit stereo frames are 4 bytes, so
        // 10 data bytes give 2 frames.
        int frames = dataLength / (width * channels);
        var mono = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int i = dataAt + (f * channels + c) * width;
                // 8-bit PCM is unsigned and centred on 128, so subtracting 128 and shifting left
                // by 8 maps it onto the 16-bit range.
                sum += format switch { 7 => G711.FromMu(wave[i]), 6 => G711.FromMu(G711.Convert([wave[i]], true)[0]), _ => bits == 8 ? (wave[i] - 128) << 8 : BitConverter.ToInt16(wave, i) };
            }
            mono[f] = sum / channels;
        }
        // Linear resampling to 8 kHz; a higher source rate is averaged over each step first, so it does not alias.
        int count = (int)((long)frames * 8000 / rate);
        var result = new byte[count];
        double step = rate / 8000.0;
        for (int k = 0; k < count; k++)
        {
            // At 44100 Hz the step is 5.5125, so output sample 1 averages source frames 5 to 10.
            // Below 8 kHz the step is under 1, and neighbouring frames are interpolated.
            double position = k * step; int from = (int)position, to = Math.Min(frames - 1, (int)(position + Math.Max(1, step)) - 1);
            double value;
            if (step > 1) { double sum = 0; for (int i = from; i <= Math.Max(from, to); i++) sum += mono[i]; value = sum / (Math.Max(from, to) - from + 1); }
            else { double t = position - from; value = mono[from] * (1 - t) + mono[Math.Min(frames - 1, from + 1)] * t; }
            result[k] = G711.ToMu((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
        }
        return result;
    }
}
