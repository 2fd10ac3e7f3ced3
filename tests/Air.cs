using System.Runtime.InteropServices;
using IC7300Sdr;
using NAudio.Wave;

/// <summary>
/// Test helper: a home folder of its own for settings.json and recordings, the signals that the
/// dongle stand-in (stubs/rtlsdr) puts on the air, and a Radio driven as RadioPanel drives it.
/// </summary>
static class Air
{
    static readonly string Home = Path.Combine(Path.GetTempPath(), "radio-tests-" + Environment.ProcessId);
    static readonly string SignalsFile = Path.Combine(Home, "signals.txt");
    public static string Settings => Path.Combine(Home, ".config", "IC7300Sdr", "settings.json");
    static string Recordings => Path.Combine(Home, "Documents", "IC7300Sdr");

    static readonly List<Radio> running = new();

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int unsetenv(string name);

    static Air()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    /// <summary>
    /// A new Radio with default settings. With signals ("Hz dBFS CW|AM|FM|WFM toneHz"), the
    /// stand-in dongle is present and the receiver has opened it; without, there is no device.
    /// </summary>
    public static Radio Start(params string[] signals)
    {
        if (File.Exists(Settings)) File.Delete(Settings);
        if (signals.Length > 0) { File.WriteAllLines(SignalsFile, signals); setenv("RTLSDR_SIGNALS", SignalsFile, 1); }
        else unsetenv("RTLSDR_SIGNALS");
        var r = new Radio();
        running.Add(r);
        if (signals.Length > 0) Until(r, () => r.Rx.Connected && r.Rx.Scope != null, 5);
        return r;
    }

    /// <summary>Shuts down every radio started since the last call, as the window's closing does.</summary>
    public static void Stop()
    {
        foreach (var r in running) r.Shutdown();
        running.Clear();
    }

    /// <summary>Ticks the radio every 33 ms, as RadioPanel's timer does.</summary>
    public static void Run(Radio r, double seconds) => Until(r, () => false, seconds);

    public static bool Until(Radio r, Func<bool> done, double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done()) { if (DateTime.Now > end) return false; r.Tick(); Thread.Sleep(33); }
        return true;
    }

    /// <summary>Records with the DTX button after the audio settles, and returns the samples.</summary>
    public static float[] Record(Radio r, double seconds = 1.5)
    {
        if (Directory.Exists(Recordings)) Directory.Delete(Recordings, true);
        Run(r, 0.8);
        r.Press(Btn.Dtx);
        Run(r, seconds);
        r.Press(Btn.Dtx);
        Run(r, 0.3);
        using var wav = new WaveFileReader(Directory.GetFiles(Recordings, "*.wav").Single());
        var samples = new List<float>();
        float[]? frame;
        while ((frame = wav.ReadNextSampleFrame()) != null) samples.Add(frame[0]);
        return samples.ToArray();
    }

    /// <summary>The strongest frequency in the samples, in Hz, through the receiver's own FFT.</summary>
    public static double Tone(float[] x)
    {
        const int n = 16384;
        var re = new float[n]; var im = new float[n];
        Array.Copy(x, Math.Max(0, x.Length - n), re, 0, Math.Min(n, x.Length));
        new Fft(n).Forward(re, im);
        int best = 1;
        for (int k = 1; k < n / 2; k++) if (re[k] * re[k] + im[k] * im[k] > re[best] * re[best] + im[best] * im[best]) best = k;
        return best * (double)Receiver.AudioFs / n;
    }

    public static double Rms(float[] x) => Math.Sqrt(x.Sum(v => (double)v * v) / Math.Max(1, x.Length));
}
