namespace AnrufPilot.Core;

/// <summary>
/// ITU-T G.711 µ-law and A-law at 8 kHz. Conversion between the two laws goes through 16-bit linear
/// samples and is precomputed per byte.
/// </summary>
public static class G711
{
    private static readonly byte[] AToMu = new byte[256], MuToA = new byte[256];
    static G711()
    {
        for (int i = 0; i < 256; i++) { AToMu[i] = ToMu(FromA((byte)i)); MuToA[i] = ToA(FromMu((byte)i)); }
    }

    public static short FromMu(byte mu)
    {
        int u = ~mu & 0xFF, t = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
        return (short)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
    }

    public static byte ToMu(short pcm)
    {
        int sign = pcm < 0 ? 0x80 : 0, s = Math.Min(32635, Math.Abs((int)pcm)) + 0x84, exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        return (byte)~(sign | (exponent << 4) | ((s >> (exponent + 3)) & 0x0F));
    }

    private static short FromA(byte a)
    {
        int v = a ^ 0x55, t = (v & 0x0F) << 4, segment = (v & 0x70) >> 4;
        t = segment == 0 ? t + 8 : (t + 0x108) << (segment - 1);
        return (short)((v & 0x80) != 0 ? t : -t);
    }

    private static byte ToA(short pcm)
    {
        int value = pcm >> 3, mask = 0xD5;
        if (value < 0) { mask = 0x55; value = -value - 1; }
        int segment = 0;
        while (segment < 8 && value >= (0x20 << segment)) segment++;
        if (segment >= 8) return (byte)(0x7F ^ mask);
        return (byte)(((segment << 4) | ((value >> (segment < 2 ? 1 : segment)) & 0x0F)) ^ mask);
    }

    /// <summary>
    /// aLawToMu true turns A-law (RTP payload 8) into µ-law, false turns µ-law into A-law.
    /// </summary>
    public static byte[] Convert(byte[] data, bool aLawToMu)
    {
        var table = aLawToMu ? AToMu : MuToA; var result = new byte[data.Length];
        for (int i = 0; i < data.Length; i++) result[i] = table[data[i]];
        return result;
    }
}

/// <summary>
/// In-band keypad tones in 8 kHz µ-law audio. Goertzel filters on blocks of 205 samples (about 26
/// ms) look for one strong row and one strong column tone that together carry most of the block's
/// energy; a key is reported once, after it was seen in two blocks in a row, and again only after
/// a block without it.
/// </summary>
public sealed class DtmfDetector
{
    private const int Block = 205;
    private static readonly double[] Rows = [697, 770, 852, 941], Columns = [1209, 1336, 1477, 1633];
    private static readonly string[] Keys = ["123A", "456B", "789C", "*0#D"];
    private readonly double[] samples = new double[Block];
    private int count;
    private char? candidate, reported;

    public char? Process(byte[] pcmu)
    {
        char? result = null;
        foreach (var b in pcmu)
        {
            samples[count++] = G711.FromMu(b);
            if (count < Block) continue;
            count = 0;
            var key = Detect();
            // A key counts after two blocks in a row; it is reported once until the tone stops.
            if (key is not null && key == candidate && key != reported) { reported = key; if (key is not ('A' or 'B' or 'C' or 'D')) result = key; }
            if (key is null) reported = null;
            candidate = key;
        }
        return result;
    }

    private char? Detect()
    {
        double energy = 0;
        foreach (var s in samples) energy += s * s;
        // Below an RMS of 100 (of 32767) the block counts as silence.
        if (energy < Block * 100.0 * 100.0) return null;
        var rows = Rows.Select(Power).ToArray(); var columns = Columns.Select(Power).ToArray();
        int row = Array.IndexOf(rows, rows.Max()), column = Array.IndexOf(columns, columns.Max());
        // Relative power: a pure tone gives 1, so the pair of a clean key gives about 1 together.
        double r = rows[row] / energy, c = columns[column] / energy;
        if (r + c < 0.6 || r < 0.1 || c < 0.1) return null;
        // The other tones of each group must stay well below the strongest one.
        if (rows.Where((_, i) => i != row).Any(x => x / energy > r / 4) || columns.Where((_, i) => i != column).Any(x => x / energy > c / 4)) return null;
        return Keys[row][column];
    }

    /// <summary>
    /// Goertzel power at one frequency, scaled so that a pure tone of energy E gives E.
    /// </summary>
    private double Power(double frequency)
    {
        double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / 8000), s1 = 0, s2 = 0;
        foreach (var x in samples) { var s0 = x + coefficient * s1 - s2; s2 = s1; s1 = s0; }
        return (s1 * s1 + s2 * s2 - coefficient * s1 * s2) * 2 / Block;
    }
}
