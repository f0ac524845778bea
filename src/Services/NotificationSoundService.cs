/*
 * Plays short notification chimes that are synthesized in code. Each NotificationSound value is
 * rendered once, on first use of the class, into an in-memory 16-bit mono 44.1 kHz WAV. BuildSound
 * lays out tones and gaps, AddTone generates the enveloped samples, and WriteWave adds the RIFF
 * header. Play stops and disposes the previous player under a lock before starting the next, so
 * only one chime plays at a time.
 */
using System.IO;
using System.Media;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class NotificationSoundService
{
    private static readonly object Sync = new();
    /// <summary>
    /// The sounds are built in the static initializer, so synthesis runs once for every defined
    /// enum value.
    /// </summary>
    private static readonly Dictionary<NotificationSound, byte[]> Sounds = Enum.GetValues<NotificationSound>().ToDictionary(sound => sound, BuildSound);
    /// <summary>
    /// The player and its stream stay referenced because playback continues after Play returns, and
    /// both are replaced together under Sync.
    /// </summary>
    private static SoundPlayer? _currentPlayer;
    private static MemoryStream? _currentStream;
    private const int SampleRate = 44100;

    public static void Play(NotificationSound sound)
    {
        try
        {
            lock (Sync)
            {
                _currentPlayer?.Stop();
                _currentPlayer?.Dispose();
                _currentStream?.Dispose();
                // A value with no stored sound falls back to the Aurora bytes.
                _currentStream = new MemoryStream(Sounds.GetValueOrDefault(sound) ?? Sounds[NotificationSound.Aurora], writable: false);
                _currentPlayer = new SoundPlayer(_currentStream);
                // Load reads the whole WAV synchronously, and Play then starts it without
                // blocking.
                _currentPlayer.Load();
                _currentPlayer.Play();
            }
        }
        catch
        {
            // Audio is optional and must never interrupt monitoring.
        }
    }

    private static byte[] BuildSound(NotificationSound sound)
    {
        var samples = new List<short>();
        switch (sound)
        {
            case NotificationSound.DeepPulse:
                AddTone(samples, 185, 185, .24, Waveform.SoftSine, .78);
                AddSilence(samples, .09);
                AddTone(samples, 138, 138, .32, Waveform.SoftSine, .88);
                break;
            case NotificationSound.Crystal:
                AddTone(samples, 1318.51, 1318.51, .28, Waveform.Crystal, .60);
                AddSilence(samples, .045);
                AddTone(samples, 1760.00, 1760.00, .42, Waveform.Crystal, .55);
                break;
            case NotificationSound.Radar:
                AddTone(samples, 1450, 420, .62, Waveform.Radar, .68);
                AddSilence(samples, .07);
                AddTone(samples, 760, 760, .12, Waveform.SoftSine, .48);
                break;
            case NotificationSound.DigitalAlert:
                foreach (var frequency in new[] { 440, 880, 440, 1100 })
                {
                    AddTone(samples, frequency, frequency, .105, Waveform.Digital, .50);
                    AddSilence(samples, .045);
                }
                break;
            // Any value without its own case, Aurora included, gets this rising three-note chime.
            default:
                AddTone(samples, 659.25, 659.25, .14, Waveform.SoftSine, .66);
                AddSilence(samples, .035);
                AddTone(samples, 783.99, 783.99, .14, Waveform.SoftSine, .66);
                AddSilence(samples, .035);
                AddTone(samples, 1046.50, 1046.50, .24, Waveform.SoftSine, .72);
                break;
        }
        // Every sound ends with a short silence.
        AddSilence(samples, .03);
        return WriteWave(samples);
    }

    private enum Waveform { SoftSine, Crystal, Radar, Digital }

    private static void AddTone(List<short> samples, double startFrequency, double endFrequency, double seconds, Waveform waveform, double volume)
    {
        // The sample count is truncated and never drops below one, e.g. .24 s at 44100 Hz gives
        // 10584 samples.
        var count = Math.Max(1, (int)(SampleRate * seconds));
        var phase = 0.0;
        for (var i = 0; i < count; i++)
        {
            var progress = (double)i / count;
            // Frequency changes linearly over the tone, so the Radar sweep from 1450 to 420 sits
            // at 935 Hz halfway through.
            var frequency = startFrequency + (endFrequency - startFrequency) * progress;
            // Phase is accumulated step by step, which keeps the waveform continuous while the
            // frequency sweeps.
            phase += 2 * Math.PI * frequency / SampleRate;
            // The tone fades in over the first 6% and out over the last 20%, or over the last 65%
            // for Crystal, which gives it a longer decay.
            var attack = Math.Min(1, progress / .06);
            var release = Math.Min(1, (1 - progress) / (waveform == Waveform.Crystal ? .65 : .20));
            var envelope = attack * release;
            double value = waveform switch
            {
                Waveform.Crystal => Math.Sin(phase) * .66 + Math.Sin(phase * 2.01) * .24 + Math.Sin(phase * 3.98) * .10,
                Waveform.Radar => Math.Sin(phase) * (.72 + .28 * Math.Sin(progress * Math.PI * 10)),
                Waveform.Digital => Math.Sign(Math.Sin(phase)) * .72 + Math.Sin(phase * 2) * .18,
                _ => Math.Sin(phase)
            };
            // Each sample is scaled to the 16-bit range and clamped so it cannot overflow a short.
            samples.Add((short)Math.Clamp(value * envelope * volume * 32767, short.MinValue, short.MaxValue));
        }
    }

    /// <summary>
    /// The silence length is truncated to whole samples, e.g. .035 s gives 1543.
    /// </summary>
    private static void AddSilence(List<short> samples, double seconds) => samples.AddRange(Enumerable.Repeat<short>(0, (int)(SampleRate * seconds)));

    private static byte[] WriteWave(List<short> samples)
    {
        // The header takes 44 bytes, and the RIFF size field counts the 36 header bytes that
        // follow it plus the data.
        var dataSize = samples.Count * sizeof(short);
        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8.ToArray());
        writer.Write(36 + dataSize);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        // The format chunk declares 16 bytes of PCM (format 1) with 1 channel, the sample rate, a
        // byte rate of rate times 2, a block align of 2 and 16 bits per sample, all written
        // little-endian by BinaryWriter.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(dataSize);
        foreach (var sample in samples) writer.Write(sample);
        return stream.ToArray();
    }
}
