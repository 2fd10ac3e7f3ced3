/*
 * Checks the receiver's DSP building blocks by feeding them synthetic signals at 48 kHz and
 * measuring what comes out. Results are compared against the theoretical bin, gain or settled RMS,
 * skipping each filter's start-up transient.
 */
using IC7300Sdr;
using Xunit;

/// <summary>The DSP parts that the receiver rests on (src/Dsp.cs).</summary>
public class DspTests
{
    const double Fs = 48000;

    /// <summary>
    /// Sample n of a unit-amplitude sine at hz, sampled at Fs.
    /// </summary>
    static float Sine(double hz, int n) => (float)Math.Sin(2 * Math.PI * hz * n / Fs);

    /// <summary>
    /// Root-mean-square of y over samples from up to, but not including, to.
    /// </summary>
    static double Rms(Func<int, float> y, int from, int to)
    {
        double s = 0;
        for (int n = from; n < to; n++) { double v = y(n); s += v * v; }
        return Math.Sqrt(s / (to - from));
    }

    [Fact]
    public void FftPutsAToneInItsBin()
    {
        // A complex exponential at exactly bin 37 lands entirely in that bin. With an unscaled
        // transform its magnitude is the length, 256, and every other bin stays near zero.
        var fft = new Fft(256);
        var re = new float[256]; var im = new float[256];
        for (int n = 0; n < 256; n++) { re[n] = (float)Math.Cos(2 * Math.PI * 37 * n / 256); im[n] = (float)Math.Sin(2 * Math.PI * 37 * n / 256); }
        fft.Forward(re, im);
        Assert.Equal(256, re[37], 2);
        for (int k = 0; k < 256; k++) if (k != 37) Assert.True(Math.Abs(re[k]) + Math.Abs(im[k]) < 1e-2, "bin " + k);
    }

    [Fact]
    public void DecimatorKeepsDcAndOneSampleInMAcrossBlocks()
    {
        // The input blocks total 500 samples of different lengths. Decimating by 5 must give
        // exactly 100 outputs overall, so leftover samples carry over between blocks, and the DC
        // gain of 1 must survive.
        var d = new Decimator(5, 61, 0.1);
        var yi = new float[100]; var yq = new float[100];
        int total = 0, last = 0;
        foreach (int len in new[] { 12, 7, 300, 1, 180 })
        {
            var ones = Enumerable.Repeat(1f, len).ToArray();
            last = d.Process(ones, ones, len, yi, yq);
            total += last;
        }
        Assert.Equal(100, total);
        Assert.Equal(1f, yi[last - 1], 3);
        Assert.Equal(1f, yq[last - 1], 3);
    }

    [Fact]
    public void CFirPassesItsBandAndRejectsTheRest()
    {
        double Through(double hz)
        {
            var fir = new CFir();
            // The complex filter passes +1500 Hz with unit gain but rejects -1500 Hz, so it passes
            // one side of the spectrum only. The first 1000 outputs are skipped while the taps
            // fill.
            fir.Design(Fs, 300, 2700);
            var out_ = new float[4800];
            for (int n = 0; n < out_.Length; n++)
            {
                double ph = 2 * Math.PI * hz * n / Fs;
                fir.Process((float)Math.Cos(ph), (float)Math.Sin(ph), out var yr, out var yi);
                out_[n] = (float)Math.Sqrt(yr * yr + yi * yi);
            }
            return out_.Skip(1000).Average(v => v);
        }
        Assert.InRange(Through(1500), 0.95, 1.05);
        Assert.True(Through(-1500) < 0.01);
        Assert.True(Through(6000) < 0.01);
    }

    [Fact]
    public void BiquadNotchRemovesItsFrequency()
    {
        var notch = new Biquad();
        notch.Notch(Fs, 1000, 10);
        var y = Enumerable.Range(0, 48000).Select(n => notch.Process(Sine(1000, n))).ToArray();
        // Only the second half-second is measured, after the notch has settled.
        Assert.True(Rms(n => y[n], 24000, 48000) < 0.01);
    }

    [Fact]
    public void LmsNotchCancelsASteadyTone()
    {
        var lms = new LmsNotch();
        var y = Enumerable.Range(0, 48000).Select(n => lms.Process(0.5f * Sine(1000, n))).ToArray();
        // The final 0.2 s must be below a tenth of the first 10 ms, which is taken before the
        // adaptive filter has converged.
        Assert.True(Rms(n => y[n], 38400, 48000) < 0.1 * Rms(n => y[n], 0, 480));
    }

    [Fact]
    public void SpectralNrLowersSteadyNoise()
    {
        // A steady hum: its bins keep their power from frame to frame, as the noise floor that
        // the tracker follows.
        var nr = new SpectralNr { Level = 0.5f };
        var x = Enumerable.Range(0, 48000).Select(n => (Sine(300, n) + Sine(1100, n) + Sine(2500, n)) / 3).ToArray();
        var y = x.Select(nr.Process).ToArray();
        // Level 0.5 must bring the settled second half below a fifth of the input's RMS.
        Assert.True(Rms(n => y[n], 24000, 48000) < 0.2 * Rms(n => x[n], 24000, 48000));
    }
}
