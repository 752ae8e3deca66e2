using System.Buffers.Binary;

namespace AionDpsMeter.Services.Services.Sound;

/// <summary>
/// Builds the built-in reminder chimes as 16-bit PCM WAV bytes, so the Test button and the combat
/// alerts can play them without shipping audio files. Every tone is harmonic stacks with an
/// exponential decay, which is what makes it read as a struck bell rather than a test beep.
/// </summary>
public static class ReminderTones
{
    private const int SampleRate = 44100;

    /// <summary>
    /// Each tuple is Hz, start seconds and length seconds. Notes may overlap, and overlapping notes
    /// are summed.
    /// </summary>
    private static (double Freq, double Start, double Length)[] Notes(ReminderTone tone) => tone switch
    {
        ReminderTone.ShugoSoon => [(659.25, 0.00, 0.35), (880.00, 0.16, 0.50)],
        ReminderTone.ShugoStart => [(523.25, 0.00, 0.40), (659.25, 0.12, 0.40), (783.99, 0.24, 0.45), (1046.50, 0.36, 0.80)],
        ReminderTone.BossSoon => [(392.00, 0.00, 0.90)],
        ReminderTone.BossUp => [(987.77, 0.00, 0.35), (987.77, 0.18, 0.60)],
        _ => [(880.00, 0.00, 0.40)],
    };

    /// <summary>Renders `tone` at `volume` percent as a 16-bit PCM WAV byte stream.</summary>
    public static byte[] Wav(ReminderTone tone, int volume)
    {
        var notes = Notes(tone);
        // Adds a 50 ms tail after the last note ends. For example, ShugoStart ends at 0.36 + 0.80
        // = 1.16 s, giving 1.21 s, which is 53361 frames.
        var seconds = notes.Max(n => n.Start + n.Length) + 0.05;
        var frames = (int)(seconds * SampleRate);
        var mix = new double[frames];

        foreach (var (freq, start, length) in notes)
        {
            var offset = (int)(start * SampleRate);
            var count = (int)(length * SampleRate);
            for (var i = 0; i < count && offset + i < frames; i++)
            {
                var t = i / (double)SampleRate;
                // A 6 ms linear ramp-in prevents a click at each note onset.
                var attack = Math.Min(1.0, t / 0.006);
                // The decay rate scales with length, so every note falls to e^-5.5 (about 0.4%) at
                // its own end.
                var decay = Math.Exp(-t * 5.5 / length);
                var bell = Math.Sin(2 * Math.PI * freq * t)
                    + 0.32 * Math.Sin(2 * Math.PI * freq * 2 * t)
                    + 0.12 * Math.Sin(2 * Math.PI * freq * 3 * t);
                mix[offset + i] += bell * attack * decay;
            }
        }

        var peak = mix.Max(Math.Abs);
        // The loudest sample lands at 90% of full scale times the clamped volume. An all-zero mix
        // gets scale 0 instead of a division by zero.
        var scale = peak > 0 ? (Math.Clamp(volume, 0, 100) / 100.0) * 0.9 / peak : 0;
        var pcm = new byte[44 + frames * 2];
        var header = pcm.AsSpan();
        "RIFF"u8.CopyTo(header);
        // The RIFF chunk size is the total byte count minus the 8-byte RIFF header.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 36 + frames * 2);
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        // PCM format 1, one channel. The byte rate and block align below assume 2 bytes per mono
        // frame.
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], frames * 2);
        for (var i = 0; i < frames; i++)
        {
            // Since |mix × scale| ≤ 0.9, the short cast never overflows.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(44 + i * 2), (short)Math.Round(mix[i] * scale * 32767));
        }
        return pcm;
    }
}
