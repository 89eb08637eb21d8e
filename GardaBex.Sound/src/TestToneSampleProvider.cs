/*
 * Generates a fixed-length tone as float samples on demand: each Read continues from a frame
 * counter kept across calls, averages two sines, shapes them with a linear attack and release, and
 * writes the same value to every interleaved channel until the frame total is reached, after which
 * Read returns 0.
 */
using NAudio.Wave;

namespace GardaBex.Sound;

/// <summary>Short two-partial test tone with a brief attack and release ramp, generated in memory.
/// IEEE-float output at the given sample rate and channel count, scaled by the given peak amplitude.</summary>
public sealed class TestToneSampleProvider : ISampleProvider
{
    private static readonly double[] Partials = { 880.0, 1320.0 };
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly int _totalFrames;
    private readonly double _peak;
    private readonly double _durationSeconds;
    private int _frame;

    public TestToneSampleProvider(int sampleRate, int channels, TimeSpan duration, double peakAmplitude)
    {
        _sampleRate      = sampleRate;
        _channels        = channels;
        _durationSeconds = duration.TotalSeconds;
        // For 48000 Hz and one second this gives 48000 frames; fractional frames are truncated.
        _totalFrames     = (int)(duration.TotalSeconds * sampleRate);
        _peak            = peakAmplitude;
        WaveFormat       = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Converts the requested sample count to whole frames; a trailing partial frame is left
        // unwritten.
        int totalSamples = count / _channels;
        int remaining    = _totalFrames - _frame;
        int toWrite      = Math.Min(totalSamples, remaining);
        if (toWrite <= 0) return 0;

        // The release ramp covers the final 0.04 s.
        double glideEnd = _durationSeconds - 0.04;

        for (int i = 0; i < toWrite; i++)
        {
            double t = (double)_frame / _sampleRate;

            double sum = 0.0;
            foreach (double partial in Partials)
                sum += Math.Sin(2.0 * Math.PI * partial * t);
            // Averaging keeps the sum within -1..1, so the peak amplitude bounds the output.
            sum /= Partials.Length;

            double envelope;
            // At t = 0.0025 s the attack gives 0.5; 0.02 s before the end the release also gives
            // 0.5.
            if (t < 0.005)
                envelope = t / 0.005;
            else if (t > glideEnd)
                envelope = Math.Max(0.0, (_durationSeconds - t) / 0.04);
            else
                envelope = 1.0;

            float sample = (float)(sum * _peak * envelope);

            int baseIdx = offset + i * _channels;
            for (int ch = 0; ch < _channels; ch++)
                buffer[baseIdx + ch] = sample;

            _frame++;
        }

        // Returns samples written, not frames.
        return toWrite * _channels;
    }
}
