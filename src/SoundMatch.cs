/*
 * Matches a short sound against recordings by comparing log band-energy features. Features cuts
 * samples into 2048-sample windows every 20 ms, FFTs each one, and sums power into 24 log-spaced
 * bands from 200 Hz up to 10 kHz or Nyquist. It then subtracts each band's mean. MakeTemplate
 * keeps the most energetic 40-frame stretch, and Score slides it over a clip to find the best
 * correlation.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.Dsp;
using NAudio.Wave;

public static class SoundMatch
{
    const int Bands = 24, FrameMs = 20, TplFrames = 40;

    static float[][] Features(float[] s, int sr, out double[] energy)
    {
        int hop = sr * FrameMs / 1000;
        double lo = 200, hi = Math.Min(10000, sr / 2.0);
        int[] band = new int[Bands + 1];
        for (int b = 0; b <= Bands; b++)
            band[b] = (int)(lo * Math.Pow(hi / lo, b / (double)Bands) * 2048 / sr);

        // Input shorter than one 2048-sample window yields zero frames.
        int n = s.Length < 2048 ? 0 : (s.Length - 2048) / hop + 1;
        var res = new float[n][];
        energy = new double[n];
        var fft = new Complex[2048];
        for (int f = 0; f < n; f++)
        {
            for (int i = 0; i < 2048; i++)
            {
                fft[i].X = (float)(s[f * hop + i] * FastFourierTransform.HannWindow(i, 2048));
                fft[i].Y = 0;
            }
            // 11 is log2 of the 2048-point window.
            FastFourierTransform.FFT(true, 11, fft);
            var row = new float[Bands];
            for (int b = 0; b < Bands; b++)
            {
                double e = 0;
                // Math.Max forces at least one bin per band where low edges round to the same bin.
                for (int k = band[b]; k < Math.Max(band[b] + 1, band[b + 1]); k++)
                    e += fft[k].X * fft[k].X + fft[k].Y * fft[k].Y;
                energy[f] += e;
                // The 1e-10 floor keeps Log10 finite for silent bands.
                row[b] = (float)Math.Log10(e + 1e-10);
            }
            res[f] = row;
        }
        // CMVN: stationaeren Hintergrund-Tilt der Aufnahme herausrechnen
        for (int b = 0; b < Bands; b++)
        {
            double m = 0;
            foreach (var r in res) m += r[b];
            m /= Math.Max(1, n);
            foreach (var r in res) r[b] -= (float)m;
        }
        return res;
    }

    /// <summary>Vorlage = die TplFrames dicht belegten Frames gerahmt + etwas Kontext.</summary>
    public static float[][] MakeTemplate(float[] clip, int sr)
    {
        var F = Features(clip, sr, out var e);
        if (F.Length < TplFrames) throw new ArgumentException("Clip zu kurz");
        int best = 0; double bv = -1, sum = 0;
        for (int i = 0; i < F.Length; i++)
        {
            sum += e[i];
            if (i >= TplFrames) sum -= e[i - TplFrames];
            // Strict > keeps the earliest window on ties.
            if (i >= TplFrames - 1 && sum > bv) { bv = sum; best = i - TplFrames + 1; }
        }
        // Starting two frames earlier adds lead-in context and still fits, since best never
        // exceeds F.Length − 40.
        best = Math.Max(0, best - 2);
        return F[best..(best + TplFrames)];
    }

    /// <summary>Beste ZNCC-Korrelation (-1..1) irgendwo im Clip.</summary>
    public static double Score(float[][] tpl, float[] clip, int sr)
    {
        var F = Features(clip, sr, out _);
        double best = -1, N = tpl.Length * Bands;
        for (int off = 0; off + tpl.Length <= F.Length; off++)
        {
            double ts = 0, fs = 0, tt = 0, ff = 0, cross = 0;
            for (int f = 0; f < tpl.Length; f++)
                for (int b = 0; b < Bands; b++)
                {
                    double a = tpl[f][b], v = F[off + f][b];
                    ts += a; fs += v; tt += a * a; ff += v * v; cross += a * v;
                }
            double ca = tt - ts * ts / N, cb = ff - fs * fs / N;
            // Flat windows are skipped; with none valid, -1 is returned.
            if (ca > 1e-9 && cb > 1e-9) best = Math.Max(best, (cross - ts * fs / N) / Math.Sqrt(ca * cb));
        }
        return best;
    }
}
