/*
 * P/Invoke access to the rtlsdr native library. NativeLoader installs a resolver that looks for
 * rtlsdr.dll in the application folders and preloads a libusb found next to it. RtlDevice wraps
 * one device handle: Open reads the USB strings and tuner gain table, sets the sample rate,
 * selects manual tuner gain and disables RTL AGC. Each setter does nothing once the handle is
 * zero. ReadAsync blocks its caller, feeding packets to a callback until CancelAsync.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace IC7300Sdr;

/// <summary>Resolver per rtlsdr.dll (Native, base, Native\x64) che carica anche la libusb vicina.</summary>
internal static class NativeLoader
{
    static bool done;
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern bool SetDllDirectory(string? path);

    public static void Init()
    {
        // SetDllImportResolver throws if registered twice for the same assembly. Init must run
        // before the first rtlsdr call for the resolver to apply.
        if (done) return; done = true;
        NativeLibrary.SetDllImportResolver(typeof(NativeLoader).Assembly, Resolve);
    }
    static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        // Returning IntPtr.Zero leaves other libraries to the default probing.
        if (name != "rtlsdr") return IntPtr.Zero;
        var dir = AppContext.BaseDirectory;
        // Folders are tried in order: Native, the base folder, then Native\x64. The first
        // rtlsdr.dll that loads wins.
        foreach (var d in new[] { Path.Combine(dir, "Native"), dir, Path.Combine(dir, "Native", "x64") })
        {
            var p = Path.Combine(d, "rtlsdr.dll");
            if (!File.Exists(p)) continue;
            // Makes dependent DLLs resolve from the same folder as rtlsdr.dll.
            try { SetDllDirectory(d); } catch { }
            var usb = Path.Combine(d, "libusb-1.0.dll");
            if (File.Exists(usb)) NativeLibrary.TryLoad(usb, out _);
            if (NativeLibrary.TryLoad(p, out var h)) return h;
        }
        return IntPtr.Zero;
    }
}

/// <summary>Wrapper RTL-SDR 1:1 con l'API di rtlsdr.h.</summary>
internal sealed class RtlDevice : IDisposable
{
    IntPtr h;
    /// <summary>
    /// Gains are in tenths of a dB, as the native gain list reports them.
    /// </summary>
    public string Name = ""; public bool IsV4; public int[] Gains = Array.Empty<int>();

    public static int Count()
    {
        try { return (int)RtlNative.rtlsdr_get_device_count(); }
        catch { return -1; }
    }

    public bool Open(int index, uint rate, out string err)
    {
        err = "";
        try
        {
            var manufact = new System.Text.StringBuilder(256);
            var product = new System.Text.StringBuilder(256);
            var serial = new System.Text.StringBuilder(256);
            RtlNative.rtlsdr_get_device_usb_strings((uint)index, manufact, product, serial);
            Name = (manufact + " " + product).Trim();
            // V4 is detected only by "V4" appearing in the manufacturer or product string.
            IsV4 = (manufact + " " + product).ToUpperInvariant().Contains("V4");
            if (RtlNative.rtlsdr_open(out h, (uint)index) != 0 || h == IntPtr.Zero)
            { err = "SDR occupata? (Zadig/driver WinUSB)"; return false; }
            // The call with a null array returns the count; the second call fills the array.
            int ng = RtlNative.rtlsdr_get_tuner_gains(h, null);
            if (ng > 0) { Gains = new int[ng]; RtlNative.rtlsdr_get_tuner_gains(h, Gains); }
            RtlNative.rtlsdr_set_sample_rate(h, rate);
            // Manual tuner gain mode so that SetGain applies; the RTL2832 AGC is turned off.
            RtlNative.rtlsdr_set_tuner_gain_mode(h, 1);
            RtlNative.rtlsdr_set_agc_mode(h, 0);
            RtlNative.rtlsdr_reset_buffer(h);
            return true;
        }
        catch (DllNotFoundException) { err = "rtlsdr.dll non trovata (cartella Native)"; }
        catch (BadImageFormatException) { err = "rtlsdr.dll a 32 bit: serve x64"; }
        catch (Exception ex) { err = ex.Message; }
        return false;
    }

    /// <summary>
    /// Negative frequencies are clamped to 0 before the unsigned conversion.
    /// </summary>
    public void SetFreq(long hz) { if (h != IntPtr.Zero) RtlNative.rtlsdr_set_center_freq(h, (uint)Math.Max(0, hz)); }
    public void SetDirect(int mode) { if (h != IntPtr.Zero) RtlNative.rtlsdr_set_direct_sampling(h, mode); }
    public void SetGain(int tenthsDb) { if (h != IntPtr.Zero) RtlNative.rtlsdr_set_tuner_gain(h, tenthsDb); }
    public void SetPpm(int ppm) { if (h != IntPtr.Zero) RtlNative.rtlsdr_set_freq_correction(h, ppm); }
    public void SetBias(bool on) { if (h != IntPtr.Zero) { try { RtlNative.rtlsdr_set_bias_tee(h, on ? 1 : 0); } catch { } } }
    public void Reset() { if (h != IntPtr.Zero) RtlNative.rtlsdr_reset_buffer(h); }

    public int Read(byte[] buf, out int n)
    {
        n = 0;
        return h != IntPtr.Zero ? RtlNative.rtlsdr_read_sync(h, buf, buf.Length, out n) : -1;
    }

    RtlReadCb? keep;                          // delegate al riparo dal GC
    /// <summary>Asincrono: il thread del driver fa il lavoro, callback su ogni pacchetto.
    /// La callback (chiamata dal thread nativo) deve usare solo il pacchetto, MAI bloccare.</summary>
    public int ReadAsync(Action<IntPtr, int> onData, int bufNum, int bufLen)
    {
        if (h == IntPtr.Zero) return -1;
        // The native context argument is ignored, and the length is narrowed to int.
        keep = (b, l, _) => { onData(b, (int)l); };
        return RtlNative.rtlsdr_read_async(h, keep, IntPtr.Zero, (uint)bufNum, (uint)bufLen);
    }
    public void CancelAsync() { if (h != IntPtr.Zero) { try { RtlNative.rtlsdr_cancel_async(h); } catch { } } }

    public void Dispose()
    {
        // Zeroing the handle makes repeated Dispose calls and later setter calls do nothing.
        if (h != IntPtr.Zero) { try { RtlNative.rtlsdr_close(h); } catch { } h = IntPtr.Zero; }
    }
}
