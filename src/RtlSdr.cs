/*
 * Declares P/Invoke bindings to the native librtlsdr library for finding, opening, tuning and
 * configuring an RTL-SDR dongle and reading its samples, either synchronously or through a native
 * callback. Each device call takes the handle produced by rtlsdr_open, and most return an integer
 * status where negative means failure.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IC7300Sdr;

internal static class RtlNative
{
    const string L = "rtlsdr";

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_read_async(nint dev, RtlReadCb cb, nint ctx, uint bufNum, uint bufLen);
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)] public static extern int rtlsdr_cancel_async(nint dev);
    [DllImport(L)] public static extern uint rtlsdr_get_device_count();
    [DllImport(L, CharSet = CharSet.Ansi)]
    public static extern int rtlsdr_get_device_usb_strings(uint index, StringBuilder manufact, StringBuilder product, StringBuilder serial);
    [DllImport(L)] public static extern int rtlsdr_open(out nint dev, uint index);
    [DllImport(L)] public static extern int rtlsdr_close(nint dev);
    [DllImport(L)] public static extern int rtlsdr_set_center_freq(nint dev, uint freq);
    [DllImport(L)] public static extern int rtlsdr_set_freq_correction(nint dev, int ppm);
    [DllImport(L)] public static extern int rtlsdr_set_tuner_gain_mode(nint dev, int manual);
    [DllImport(L)] public static extern int rtlsdr_set_tuner_gain(nint dev, int gain);
    [DllImport(L)] public static extern int rtlsdr_get_tuner_gains(nint dev, [Out] int[] gains);
    [DllImport(L)] public static extern int rtlsdr_set_sample_rate(nint dev, uint rate);
    [DllImport(L)] public static extern int rtlsdr_set_agc_mode(nint dev, int on);
    [DllImport(L)] public static extern int rtlsdr_set_direct_sampling(nint dev, int on);
    [DllImport(L)] public static extern int rtlsdr_reset_buffer(nint dev);
    [DllImport(L)] public static extern int rtlsdr_read_sync(nint dev, [Out] byte[] buf, int len, out int nRead);
    [DllImport(L)] public static extern int rtlsdr_set_bias_tee(nint dev, int on);
}

/// <summary>
/// Cdecl matches the native callback, and ctx comes back exactly as passed.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void RtlReadCb(nint buf, uint len, nint ctx);
