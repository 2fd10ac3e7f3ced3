using System.Collections.Generic;

namespace IC7300Sdr;

/// <summary>One memory channel, and a panel snapshot (band-stack, pad).</summary>
public sealed class MemEntry
{
    /// <summary>
    /// An entry made with new starts at 0 Hz with filter 2.
    /// </summary>
    public long Hz;
    public RxMode Mode;
    public int Fil = 2;
}
/// <summary>
/// Snap has the same fields and defaults as MemEntry.
/// </summary>
public sealed class Snap
{
    public long Hz;
    public RxMode Mode;
    public int Fil = 2;
}
public sealed class BandDef
{
    /// <summary>
    /// Lo and Hi are inclusive, since BandOf tests with &gt;= and &lt;=.
    /// </summary>
    public string Name; public long Lo, Hi, Def; public RxMode Mode; public int Step;
    public BandDef(string n, long lo, long hi, long def, RxMode m, int step)
    { Name = n; Lo = lo; Hi = hi; Def = def; Mode = m; Step = step; }
}

/// <summary>The radio's settings: VFOs, memories, controls, scope and audio.</summary>
public sealed class Settings
{   // VFO A on 40m, VFO B on 20m
    /// <summary>
    /// V[1] overrides only frequency and mode, so it keeps filter 2 and step 10. Cur indexes this
    /// array, so it must stay 0 or 1.
    /// </summary>
    public VfoData[] V = { new VfoData(), new VfoData{ Hz = 14074000, Mode = RxMode.USB } };
    public int Cur = 0, MemCh = 1;
    public bool Split, MemMode;
    public float Pbt1, Pbt2;                    // PBT1/2 dial offsets
    /// <summary>
    /// The slots start null and stay null until written. Readers of Mem and Pad must allow for
    /// empty entries.
    /// </summary>
    public MemEntry[] Mem = new MemEntry[100];
    public Snap[] Pad = new Snap[5];
    public Dictionary<string, List<Snap>> Stacks = new();
    public bool Power = true;
    public float Af = 0.45f;
    public float RfSql = 0.5f;
    public bool Nb;
    public int NbLevel = 5; // NB depth
    public bool Nr;
    public int NrLevel = 8; // NR depth
    public int NotchMode; // IF NOTCH mode
    public int NotchHz = 1000;   // manual notch frequency
    public int Agc = 2;
    public int PAmp;                            // preamp
    public bool Att;                             // attenuator
    public bool RitOn;                           // receiver incremental tuning
    public int RitHz;
    public bool DtxOn;
    public bool ScopeFix;                       // SCOPE FIX
    public int Ref = -45;                           // scope reference level
    public int Palette;                           // scope waterfall color scheme
    public bool Expd;
    public int CwPitch = 600;                     // CW pitch, Hz
    // user filter widths
    public int[] Widths = { 3000, 2400, 1800, 3000, 2400, 1800, 1200, 500, 250, 1200, 500, 250,
                            2400, 500, 250, 2400, 500, 250, 9000, 6000, 3000,
                            15000, 10000, 7000, 180000, 180000, 180000 };
    public int SpanIdx = 4;                        // scope span index
    public long FixCenter = 7100000;              // SCOPE FIX centre
    public bool AutoRef = true;                    // scope auto reference
    public int AudioLevel = -30;
    public int AudioTimeIdx = 2;
    public bool AutoMode = true;                   // AUTO MODE: let the band set the mode
    public bool AutoGain = true;                    // soundcard auto gain
    public int AudioDev = -1;                      // NAudio device number, -1 = default
    public float S9Ref = -55;                      // dBm at S9
    public bool Clock24 = true;                    // 24h clock
    // SDR front end
    public int SdrType;
    public int DirectMode;
    public int Ppm;                                // tuner PPM correction
    public int DevIndex;                           // device choice
    public bool BiasT;                             // bias tee
}
