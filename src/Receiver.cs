/*
 * Receive chain: a USB reader thread copies raw 8-bit I/Q packets from the RTL-SDR into a bounded
 * queue, and the RX thread drains that queue. The RX thread removes DC from each packet, mixes it
 * to the listening and scope frequencies, decimates, demodulates and filters it, then writes the
 * audio to NAudio output and an optional WAV file. Callers steer the receiver only through public
 * fields. ApplyHw rereads those fields before and after each packet and pushes only the values
 * that changed to the hardware. Process runs AudioChain before ScopeChain because the scope can
 * reuse the audio decimator's taps. Scope spectra are published at most once per 25 ms as a new
 * ScopeFrame in a volatile field.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace IC7300Sdr;

/// <summary>
/// Catena ricezione: RTL-SDR → demod → audio
/// </summary>
internal sealed class Receiver : IDisposable
{
    /// <summary>
    /// FftN must stay a power of two because the scope ring and the FFT shift wrap with &amp; (FftN
    /// - 1). ReadBytes only sizes the first buf, which Run replaces with each packet.
    /// </summary>
    public const int Fs = 1_920_000, AudioFs = 48000, ReadBytes = 65536, FftN = 4096;
    public volatile bool Power = true;            // ON/OFF interno
    public volatile bool FixMode;                 // Fix: RF=pannadaptatore, Audio=demod offset
    public volatile bool Overload;                // clipping rilevato
    /// <summary>
    /// When these two are equal and FixMode is off, ScopeChain reuses the audio decimator instead
    /// of mixing separately.
    /// </summary>
    public long AudioHz = 7073000, ScopeCenterHz = 7073000;
    public int SpanIdx = 4;
    public RxMode Mode = RxMode.USB;
    public float PbLo = -2500, PbHi = -100;       // passabanda audio (Hz)
    public float Volume = 0.3f;
    /// <summary>
    /// Compared with the smoothed SMeterDb in Finish. Finish's level floors near -120 dB, so -200
    /// keeps the squelch open.
    /// </summary>
    public float SqlDb = -200f;                 // inibizione (dB rel.)
    public float RfFrac = 1f;                   // RF control: frazione dell'escursione di guadagno
    public int PAmp = 0;                          // P-AMP: 0=OFF, 1=1, 2=2 (scala il guadagno RTL-SDR)
    public bool Att = false;                      // ATT: -20 dB aggiuntivi
    public int SdrType = 0;                       // SdrType: 0=Auto, 1=RTL-SDR, 2=RTL-SDR v4
    public int DirectMode = 0;                    // Direct Sampling: 0=Auto, 1=OFF, 2=I, 3=Q
    public int AgcMode = 2;                       // AGC: 0=off 1=fast 2=mid 3=slow
    public int NotchMode = 0;                     // NOTCH: 0=off 1=auto(LMS) 2=manual
    public bool NbOn, NrOn;
    public float NotchHz = 1000f;                 // manual notch Hz (come IC-7300)
    public float NrLevel = 8f;                   // NR: 1..15 (IC-7300)
    public float NbLevel = 5f;                   // NB: 1..10 (IC-7300)
    public bool AutoGain = true;
    public int Ppm = 0, DevIndex = 0, AudioDevice = -1;
    public bool BiasT;
    public float S9Ref = -55f;                    // referenza dBFS→S-meter (calibrare)

    public volatile bool Connected, SqlOpen, DirectActive;
    public volatile ScopeFrame? Scope;
    public volatile string? RecPath;
    public volatile bool RecStop;
    public volatile string Status = "AVVIO";
    public float SMeterDb = -120f;
    /// <summary>
    /// Length is a power of two so that AudioPos wraps with a mask.
    /// </summary>
    public readonly float[] AudioHist = new float[131072]; // buffer circolare (visualizzazione)
    public volatile int AudioPos;
    public string DevName = "";

    // ---- gestione SDR ----
    private RtlDevice? dev;
    /// <summary>
    /// Tuner centre chosen by ApplyHw; both NCO offsets are measured from it.
    /// </summary>
    public long HwCenter;
    float dcI, dcQ;
    float agcEnv;
    float amDc; float prevI, prevQ, deemph, fmDc; int nbHold;
    /// <summary>
    /// gainTrim is the automatic gain correction in 3 dB steps (30 tenths each), kept between -12
    /// and 0 by Process.
    /// </summary>
    long hwSet; bool hwBias, inverted; int gainTrim, ovfBlocks, quietBlocks;
    Thread? th;
    volatile bool stop;
    private byte[] buf = new byte[ReadBytes];

    // ---- coda pacchetti dal thread USB (colma: più recente = più vivo) ----
    private readonly ConcurrentQueue<byte[]> q = new();
    /// <summary>
    /// Set by OnData and when the reader exits, so Run wakes without polling.
    /// </summary>
    private readonly AutoResetEvent sig = new(false);
    private Thread? rdTh;
    private volatile bool readerRun;
    private int skipBlocks;                       // blocchi scartati dopo retune (transitorio tuner)
    public volatile int Lost;                     // pacchetti scartati (coda piena)
    public volatile int CpuPct;

    // ---- audio di sessione ----
    WaveOutEvent? wo;
    BufferedWaveProvider? bwp;
    bool playing;
    WaveFileWriter? rec;
    /// <summary>
    /// -2 means no output is open; it differs from -1, which is a valid AudioDevice value.
    /// </summary>
    int woDev = -2;

    // ---- DSP ----
    readonly float[] xi = new float[32768], xq = new float[32768], mi = new float[32768], mq = new float[32768];
    readonly Nco ncoA = new(), ncoS = new();
    readonly DecChain chA = new(), chS = new();
    readonly CFir fir = new();
    /// <summary>
    /// Impossible starting values make the first DesignFilter call always design the FIR.
    /// </summary>
    float fLo = 1e9f, fHi = 1e9f;
    RxMode fMode = (RxMode)99;
    readonly SpectralNr nr = new();
    readonly LmsNotch lms = new();
    readonly Biquad notch = new(), fmLp = new();
    float notchHzCur = -1f;
    readonly Biquad[] wfLp = { new(), new(), new() };
    float sqlG = 1f, nbAvg = 1f;
    /// <summary>
    /// Sentinels that force the first ApplyHw to push direct mode, ppm and gain.
    /// </summary>
    int hwDirect = -1, hwPpm = int.MinValue, hwGain = int.MinValue;
    /// <summary>
    /// outF holds the final audio and outB its byte image for BufferedWaveProvider.
    /// </summary>
    readonly float[] outF = new float[FftN], outA = new float[FftN];
    readonly byte[] outB = new byte[FftN * 4];

    // ---- FFT scope ----
    readonly Fft fft = new(FftN);
    readonly float[] win = new float[FftN];
    readonly float[] ringI = new float[FftN], ringQ = new float[FftN];
    int ringPos;
    float[] specPow = new float[FftN];
    readonly Stopwatch sw = Stopwatch.StartNew();
    long seq, lastFft;
    readonly float[] fr = new float[FftN], fi = new float[FftN];

    // span → indice decimazione (dal più largo al più stretto: 1.92M,960k,480k,240k,120k,48k)
    public static readonly int[] SpanTap = { 5, 5, 5, 4, 3, 2, 1, 0 };
    public static readonly double[] TapFs = { 1920000, 960000, 480000, 240000, 120000, 48000 };

    public Receiver()
    {
        // Four-term Blackman-Harris window used for the scope FFT.
        for (int i = 0; i < FftN; i++)
        {
            double x = 2 * Math.PI * i / (FftN - 1);
            win[i] = (float)(0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x));
        }
        // Three cascaded 14 kHz lowpass sections at 240 kHz for WFM before decimating by 5, and a
        // 3.5 kHz lowpass at 48 kHz for NBFM.
        for (int i = 0; i < 3; i++) wfLp[i].Lowpass(240000, 14000, 0.7);
        fmLp.Lowpass(AudioFs, 3500, 0.7);
        for (int i = 0; i < specPow.Length; i++) specPow[i] = 1e-12f;
    }

    public void Start()
    {
        th = new Thread(Run) { IsBackground = true, Name = "RX", Priority = ThreadPriority.AboveNormal };
        th.Start();
    }
    /// <summary>
    /// Waits up to 1.5 s for the RX thread, then closes the device and audio on the caller's
    /// thread.
    /// </summary>
    public void Dispose() { stop = true; th?.Join(1500); CloseAll(); }

    /// <summary>
    /// hwDirect -1 never matches a real mode, so the next ApplyHw takes the full path: stop reader,
    /// set mode and frequency, reset, restart reader.
    /// </summary>
    public void ForceRetune() { hwSet = 0; hwDirect = -1; }

    /// <summary>Reader USB: thread dedicato in bassa latenza che riempie la coda.
    /// Mai fare DSP/scrittura qui: blocca l'IN USB e causa overflow allocazione.</summary>
    private void StartReader()
    {
        // Only one reader thread may run at a time.
        if (readerRun || dev == null) return;
        readerRun = true;
        var d = dev;
        rdTh = new Thread(() =>
        {
            // ReadAsync blocks until it is cancelled or fails. Clearing readerRun and signalling
            // lets Run notice a dead reader.
            try { d.ReadAsync(OnData, 16, 32768); } catch { }
            readerRun = false;
            sig.Set();
        }) { IsBackground = true, Name = "USB", Priority = ThreadPriority.Highest };
        rdTh.Start();
    }
    private void StopReader()
    {
        try { dev?.CancelAsync(); } catch { }
        try { rdTh?.Join(2000); } catch { }
        rdTh = null;
        readerRun = false;
        // Drops queued packets from before the stop and clears any pending skip count.
        Flush(0);
    }
    private void OnData(IntPtr p, int len)
    {
        // The queue is capped at 64 packets. Beyond that a packet is counted in Lost and dropped
        // rather than blocking the USB callback.
        if (q.Count >= 64) { Lost++; return; }           // recupero: scarta il pacchetto
        // The data is copied so the queued packet does not depend on the driver's buffer after the
        // callback returns.
        var b = new byte[len];
        Marshal.Copy(p, b, 0, len);
        q.Enqueue(b);
        sig.Set();
    }
    private void Flush(int skip)
    {
        while (q.TryDequeue(out _)) { }
        skipBlocks = skip;
    }
    void CloseAll()
    {
        StopReader();
        try { dev?.Dispose(); } catch { }
        dev = null;
        Connected = false;
        try { wo?.Stop(); wo?.Dispose(); } catch { }
        wo = null; bwp = null; woDev = -2;
        try { rec?.Dispose(); } catch { }
        rec = null;
    }

    void Run()
    {
        while (!stop)
        {
            // While powered off, the device and audio are released and the loop polls every 100
            // ms.
            if (!Power) { if (dev != null || wo != null) CloseAll(); Status = "OFF"; Thread.Sleep(100); continue; }

            if (dev == null)
            {
                int n = RtlDevice.Count();
                // -1 means the native call threw, for example because the library could not be
                // loaded.
                if (n < 0) { Status = "rtlsdr.dll?"; Thread.Sleep(1500); continue; }
                if (n == 0) { Status = "NO SDR"; Thread.Sleep(1500); continue; }
                var d = new RtlDevice();
                // DevIndex is clamped to the last present device.
                if (!d.Open(Math.Min(DevIndex, n - 1), Fs, out var err)) { Status = err; d.Dispose(); Thread.Sleep(1500); continue; }
                dev = d; DevName = d.Name; Connected = true; Status = "OK";
                ForceRetune();
                // valori "sporchi" per forzare il push delle impostazioni statiche (gain/ppm), bias-T spento come sul dongle appena aperto
                hwGain = int.MinValue; hwPpm = int.MinValue; hwBias = false;
            }
            // Audio, recording and hardware state are reconciled on every pass before waiting.
            EnsureAudio();
            HandleRec();
            ApplyHw();

            // arrivano pacchetti o no: attendo senza CPU
            if (!sig.WaitOne(250) && q.IsEmpty)
            {   // nessun pacchetto e coda vuota: reader bloccato?
                if (!readerRun) { Status = "SDR PERSA"; StopReader(); try { dev.Dispose(); } catch { } dev = null; Connected = false; Thread.Sleep(500); }
                continue;
            }
            while (q.TryDequeue(out var pkt))
            {
                if (skipBlocks > 0) { skipBlocks--; continue; }   // blocco transitorio dopo cambio freq
                // Load is processing time over block duration, smoothed 0.9/0.1. A 32768-byte
                // packet is 16384 samples, about 8.53 ms at 1.92 MHz.
                long t0 = Stopwatch.GetTimestamp();
                // Process reads buf, so buf is pointed at the packet itself.
                buf = pkt; Process(pkt.Length);
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                double msBlock = (pkt.Length / 2) * 1000.0 / Fs;
                CpuPct = (int)(CpuPct * 0.9 + ms / msBlock * 100.0 * 0.1);
                // Reapplied after every packet so control changes take effect within one block.
                ApplyHw();
            }
        }
        CloseAll();
    }

    // ---- audio / registrazione ----
    void EnsureAudio()
    {
        // The output is rebuilt when the selected device changes or has failed to open.
        if (wo != null && woDev == AudioDevice) return;
        try { wo?.Stop(); wo?.Dispose(); } catch { }
        // 600 ms buffer; samples that would overflow it are discarded.
        bwp = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(AudioFs, 1))
        {
            BufferDuration = TimeSpan.FromMilliseconds(600),
            DiscardOnBufferOverflow = true
        };
        wo = new WaveOutEvent { DeviceNumber = AudioDevice, DesiredLatency = 150, NumberOfBuffers = 3 };
        playing = false;
        // If Init throws, woDev keeps its old value, so the next call rebuilds and retries.
        try { wo.Init(bwp); woDev = AudioDevice; } catch { }
    }

    void HandleRec()
    {
        // A record request is consumed once: RecPath is cleared even if creating the 16-bit 48 kHz
        // file fails.
        if (RecPath != null && rec == null)
        {
            try { rec = new WaveFileWriter(RecPath, new WaveFormat(AudioFs, 16, 1)); } catch { }
            RecPath = null;
        }
        if (RecStop) { try { rec?.Dispose(); } catch { } rec = null; RecStop = false; }
    }

    /// <summary>
    /// SdrType 2 forces V4 handling; 0 uses the name-based detection from Open.
    /// </summary>
    bool IsV4() => SdrType == 2 || (SdrType == 0 && dev != null && dev.IsV4);

    // ---- freq / guadagno / bias ----
    void ApplyHw()
    {
        // Normal mode keeps the current centre while AudioHz stays within 300 kHz of it. Otherwise
        // the centre snaps to AudioHz rounded down to 1 kHz. Example: centre 7073000 and AudioHz
        // 7500450 → offset 427450 → new centre 7500000. FixMode always centres exactly on
        // ScopeCenterHz.
        long want = FixMode ? ScopeCenterHz : AudioHz;
        var cur = HwCenter;
        const long maxOff = 700_000;                    // centro SDR max ±0.7 MHz dal target
        bool drift = Math.Abs(AudioHz - cur) > maxOff
            || (FixMode ? want != cur : Math.Abs(want - cur) > 300_000);
        if (cur == 0 || drift) cur = FixMode ? want : (want / 1000) * 1000;   // 1 kHz snap se fuori finestra
        if (cur < 10_000) cur = 10_000;
        HwCenter = cur;

        // Direct sampling hardware: 0=OFF, 1=I, 2=Q (automatico sotto 24 MHz se non V4)
        int dm = 0;
        // Maps the user setting to hardware modes. Auto picks Q (2) below 24 MHz unless the device
        // is a V4; setting 2 gives I (1), 3 gives Q (2), and 1 gives off.
        if (DirectMode == 0) { if (!IsV4() && cur < 24_000_000) dm = 2; }
        else if (DirectMode == 2) dm = 1;
        else if (DirectMode == 3) dm = 2;
        if (dm != hwDirect)
        {
            // cambio modo: ferma reader + SetDirect + SetFreq + reset + riavvia reader
            StopReader();
            dev!.SetDirect(dm); hwDirect = dm;
            dev!.SetFreq(cur); hwSet = cur;
            dev!.Reset();
            Flush(2);
            StartReader();
        }
        else if (cur != hwSet) { dev!.SetFreq(cur); hwSet = cur; Flush(2); }
        DirectActive = dm != 0;
        // Process negates Q when this is set.
        inverted = dm != 0 && cur > 14_400_000;          // direct sopra 14.4 MHz: spettro invertito

        if (Ppm != hwPpm) { dev!.SetPpm(Ppm); hwPpm = Ppm; }
        if (BiasT != hwBias) { dev!.SetBias(BiasT); hwBias = BiasT; }

        // Guadagno RTL (dB) = RF control (frazione) * escursione dei gain reali
        // Direct sampling: niente tuner → nessun gain impostato
        if (dev!.Gains.Length != 0 && dm == 0)
        {
            // P-AMP scales how far RfFrac reaches into the gain table. Example: 29 gains, RfFrac
            // 1, PAmp 0 → round(0.6 × 28) = 17. ATT subtracts 200 tenths and the trim adds 30 per
            // step; the loop then keeps the last table entry not above that, falling back to
            // Gains[0].
            float paF = PAmp == 0 ? 0.6f : (PAmp == 1 ? 0.8f : 1f);
            int gi = (int)Math.Round(RfFrac * paF * (dev!.Gains.Length - 1));
            gi = Math.Max(0, Math.Min(dev!.Gains.Length - 1, gi));
            int tenths = dev!.Gains[gi] - (Att ? 200 : 0) + gainTrim * 30;
            int snap = dev!.Gains[0];                     // massimo gain reale ≤ tenths
            foreach (var g in dev!.Gains) if (g <= tenths) snap = g;
            if (snap != hwGain) { dev!.SetGain(snap); hwGain = snap; }
        }
    }

    // ============================== DSP ==============================
    void Process(int nBytes)
    {
        int n = nBytes / 2;
        int rawOvf = 0; bool frameOvf;
        for (int i = 0; i < n; i++)
        {
            // A byte of 0 or 255 in either component is counted as clipped.
            if (buf[2 * i] == 0 || buf[2 * i] == 255 || buf[2 * i + 1] == 0 || buf[2 * i + 1] == 255) rawOvf++;
            float iv = (buf[2 * i] - 127.5f) / 127.5f, qv = (buf[2 * i + 1] - 127.5f) / 127.5f;
            // One-pole DC tracker: 1/2e-5 = 50000 samples, about 26 ms at 1.92 MHz.
            dcI += (iv - dcI) * 2e-5f; dcQ += (qv - dcQ) * 2e-5f;
            xi[i] = iv - dcI; xq[i] = inverted ? -(qv - dcQ) : (qv - dcQ);
        }
        float ovf = rawOvf / (float)n;                 // valutazione prima di WFM / NCO mix
        // Overload means more than 0.2% of samples clipped, e.g. over 32 of 16384.
        frameOvf = ovf > 0.002f;
        Overload = frameOvf;
        if (AutoGain && dev!.Gains.Length != 0 && !DirectActive)
        {   // solo con tuner attivo (no direct sampling)
            // Three overloaded blocks in a row lower the trim one step. 300 clean blocks (about
            // 2.6 s with 32768-byte packets) raise it one step. In direct sampling the trim is
            // frozen; turning AutoGain off resets it.
            if (frameOvf) { ovfBlocks++; quietBlocks = 0; if (ovfBlocks >= 3 && gainTrim > -12) { gainTrim--; ovfBlocks = 0; } }
            else { ovfBlocks = 0; quietBlocks++; if (quietBlocks > 300 && gainTrim < 0) { gainTrim++; quietBlocks = 0; } }
        }
        else if (!AutoGain) gainTrim = 0;

        // Order matters: ScopeChain may read taps that AudioChain has just filled in chA.
        AudioChain(n);
        ScopeChain(n);
    }

    void DesignFilter()
    {
        // The FIR is redesigned only when mode or passband edges change.
        if (Mode != fMode || PbLo != fLo || PbHi != fHi)
        {
            fir.Design(AudioFs, PbLo, PbHi);
            fMode = Mode; fLo = PbLo; fHi = PbHi;
        }
        if (NotchHz != notchHzCur) { notch.Notch(AudioFs, NotchHz, 10); notchHzCur = NotchHz; }
    }

    void AudioChain(int n)
    {
        // Shifts AudioHz to zero, then decimates to the 240 kHz tap 3.
        ncoA.SetFreq(AudioHz - HwCenter, Fs);
        ncoA.Mix(xi, xq, n, mi, mq);
        chA.Run(mi, mq, n, 3);                          // →240k interm.
        var ti = chA.I[3]; var tq = chA.Q[3]; int c3 = chA.Cnt[3];

        // WFM demodulates the 240 kHz stream directly and skips the rest.
        if (Mode == RxMode.WFM) { Wfm(ti, tq, c3); return; }

        if (NbOn)
        {   // NoiseBlanker: soglia = (12 - livello) × media, hold 12 campioni
            // Example: NbLevel 5 → blank above 7× the running mean magnitude. The triggering
            // sample plus 12 held ones (13 samples, about 54 µs at 240 kHz) are zeroed. The mean
            // updates only on kept samples, so pulses do not raise it.
            float thr = 12f - NbLevel;                 // rapporto sulla media
            int hold = 12;
            for (int i = 0; i < c3; i++)
            {
                float mag = (float)Math.Sqrt(ti[i] * (double)ti[i] + tq[i] * (double)tq[i]);
                if (nbHold > 0) { ti[i] = 0; tq[i] = 0; nbHold--; }
                else if (mag > nbAvg * thr && nbAvg > 1e-5f) { nbHold = hold; ti[i] = 0; tq[i] = 0; }
                else nbAvg += (mag - nbAvg) * 0.002f;
            }
        }

        chA.Tap5();                                     // → 48k audio
        int cnt = chA.Cnt[5];
        var xi5 = chA.I[5]; var xq5 = chA.Q[5];
        DesignFilter();

        if (cnt > outA.Length) cnt = outA.Length;
        var o = outA;
        // Attack over 96 samples = 2 ms at 48 kHz. Release time constants are 0.2 s (fast), 1 s
        // (mid) and 3 s otherwise.
        float agcAtt = 1f - (float)Math.Exp(-1.0 / 96);   // attacco ~2 ms
        float agcRel = 1f - (float)Math.Exp(-1.0 / ((AgcMode == 1 ? 0.2 : AgcMode == 2 ? 1.0 : 3.0) * AudioFs));
        bool nrOn = NrOn;
        bool notchA = NotchMode == 1, notchM = NotchMode == 2;
        nr.Level = Math.Min(1f, NrLevel / 15f);          // NR IC-7300 level 1..15

        float acc = 0f;                                // potenza accumulata per S-meter

        for (int i = 0; i < cnt; i++)
        {
            float yr, yi;
            // Modes other than AM and FM keep only the real output. Power is doubled to stand in
            // for the complex power.
            if (Mode != RxMode.AM && Mode != RxMode.FM) { yr = fir.ProcessReal(xi5[i], xq5[i]); yi = 0; acc += 2 * yr * yr; }
            else { fir.Process(xi5[i], xq5[i], out yr, out yi); acc += yr * yr + yi * yi; }
            float y, env;
            if (Mode == RxMode.AM)
            {
                // inviluppo AM
                float e = (float)Math.Sqrt(yr * yr + yi * yi);
                // Slow DC removal on the envelope (1/0.0005 = 2000 samples, about 42 ms).
                amDc += (e - amDc) * 0.0005f;
                y = e - amDc;
                env = e;
            }
            else if (Mode == RxMode.FM)
            {
                // Quadratura NBFM: atan2 normalizzato e deviazione nominale 5kHz
                float prI = yr * prevI + yi * prevQ;
                float prQ = yi * prevI - yr * prevQ;
                prevI = yr; prevQ = yi;
                y = (float)Math.Atan2(prQ, prI) * (AudioFs / (2 * (float)Math.PI * 5000));
                y = fmLp.Process(y);                    // LP 3.5 kHz
                fmDc += (y - fmDc) * 0.001f;
                y -= fmDc;
                env = 0f;
            }
            else
            {
                y = yr;
                env = Math.Abs(y);
            }
            // FM uses a fixed gain and bypasses AGC, notch and NR.
            if (Mode == RxMode.FM) y *= 0.8f;
            else
            {
                // With AGC off, a fixed gain: 6 for AM, 150 otherwise.
                if (AgcMode == 0) y *= Mode == RxMode.AM ? 6f : 150f;
                else
                {
                    if (env > agcEnv) agcEnv += agcAtt * (env - agcEnv);
                    else agcEnv += agcRel * (env - agcEnv);
                    // AGC aims for an envelope of 0.25, capped at 300×. Example: envelope 0.001 →
                    // gain 250; envelope 1e-4 → 2500, capped to 300.
                    float g = 0.25f / (agcEnv + 1e-9f); if (g > 300) g = 300; y *= g;
                }
                // NotchAuto prima: elimina portanti stazionarie. NotchManual dopo: pulisce residui. Poi NR.
                if (notchA) y = lms.Process(y);
                if (notchM) y = notch.Process(y);
                if (nrOn) y = nr.Process(y);
            }
            o[i] = y;
        }

        // Power is averaged over the 48 kHz samples.
        float power = acc / Math.Max(1, cnt);   // potenza media per S-meter
        Finish(cnt, power);
    }

    /// <summary>WFM a 240 kHz: discriminatore phase-diff (±75 kHz) → de-enfasi 50µs → LP 14 kHz → 48k.</summary>
    void Wfm(float[] ti, float[] tq, int c3)
    {
        int m = 0;
        float acc = 0f;

        int d5 = 0;
        // 50 µs at 240 kHz is 12 samples.
        float aDe = 1f - (float)Math.Exp(-1.0 / 12); // de-enfasi 50µs a 240 kHz

        for (int i = 0; i < c3; i++)
        {
            float ii = ti[i], qq = tq[i];
            acc += ii * ii + qq * qq;
            // phase-diff: arg(y[n] * conj(y[n-1])) ≈ Δφ
            float dr = ii * prevI + qq * prevQ;
            float di = qq * prevI - ii * prevQ;
            prevI = ii; prevQ = qq;
            // 0.5092958 ≈ 240000 / (2π·75000), so a ±75 kHz deviation maps to ±1.
            float m2 = (float)Math.Atan2(di, dr) * 0.5092958f; // normalizzato a ±75 kHz
            // de-enfasi, LP a 14k, poi decimazione 240k → 48k (ogni 5)
            deemph += (m2 - deemph) * aDe;
            float v = deemph;
            for (int k = 0; k < 3; k++) v = wfLp[k].Process(v);   // LP 14 kHz
            // Keeps every fifth filtered sample with gain 1.5, as long as outA has room.
            if (++d5 >= 5) { d5 = 0; if (m < outA.Length) outA[m++] = v * 1.5f; } // 48 kHz
        }
        Finish(m, acc / Math.Max(1, c3));
    }

    void Finish(int m, float pw)
    {
        // The 1e-12 floor keeps the level at or above -120 dB. Example: power 1e-6 → -60 dB. The
        // level is then smoothed 0.7/0.3 per block.
        float lvl = 10 * (float)Math.Log10(pw + 1e-12);
        SMeterDb = SMeterDb * 0.7f + lvl * 0.3f;
        bool open = SMeterDb > SqlDb;
        SqlOpen = open;
        float vol = Volume, target = open ? 1f : 0f;
        var o = outF;
        for (int i = 0; i < m; i++)
        {
            // The gain ramps about 0.004 per sample toward open or closed, roughly 250 samples or
            // 5 ms.
            sqlG += (target - sqlG) * 0.004f;            // squelch morbido
            // tanh soft-limits the output to ±1.
            float s = (float)Math.Tanh(outA[i] * vol * sqlG);
            o[i] = s;
            AudioHist[AudioPos] = s;
            AudioPos = (AudioPos + 1) & (AudioHist.Length - 1);
        }

        if (bwp != null && m > 0)
        {
            Buffer.BlockCopy(o, 0, outB, 0, m * 4);
            // Audio is added only while under 450 ms is buffered. Playback starts at 250 ms and
            // pauses below 3 ms so the buffer refills.
            if (bwp.BufferedDuration.TotalMilliseconds < 450) bwp.AddSamples(outB, 0, m * 4);
            double bd = bwp.BufferedDuration.TotalMilliseconds;
            if (!playing) { if (bd >= 250) { try { wo.Play(); } catch { } playing = true; } }
            else if (bd < 3) { try { wo.Pause(); } catch { } playing = false; }
        }
        // Recording errors are swallowed so that audio keeps running.
        if (rec != null) { try { for (int i = 0; i < m; i++) rec.WriteSample(o[i]); } catch { } }
    }

    void ScopeChain(int n)
    {
        // SpanIdx is clamped to 0..7 before the tap lookup.
        int sp = SpanTap[Math.Max(0, Math.Min(7, SpanIdx))];
        DecChain cs;
        // AudioChain already ran chA to tap 3, and outside WFM also to tap 5. Only the missing tap
        // is computed here.
        if (!FixMode && AudioHz == ScopeCenterHz) { cs = chA; if (sp == 4) chA.Tap4(); else if (sp == 5 && Mode == RxMode.WFM) chA.Tap5(); }
        else
        {
            ncoS.SetFreq(ScopeCenterHz - HwCenter, Fs);
            ncoS.Mix(xi, xq, n, mi, mq);
            // The separate chain runs only as far as tap 3, then adds tap 4 or 5 when needed.
            cs = chS; cs.Run(mi, mq, n, Math.Min(sp, 3));
            if (sp == 4) cs.Tap4(); else if (sp == 5) cs.Tap5();
        }

        var xi2 = cs.I[sp]; var xq2 = cs.Q[sp]; int cnt = cs.Cnt[sp];
        // The ring keeps the latest FftN samples at the selected tap rate.
        for (int i = 0; i < cnt; i++) { ringI[ringPos] = xi2[i]; ringQ[ringPos] = xq2[i]; ringPos = (ringPos + 1) & (FftN - 1); }

        // FFT per scopeFrame (~40/s, risparmia CPU)
        long now = sw.ElapsedMilliseconds;
        // Frames are throttled to at most one per 25 ms, about 40 per second.
        if (now - lastFft < 25) return;
        lastFft = now;
        for (int k = 0; k < FftN; k++)
        {
            // Reads the ring oldest-first so the window lines up with time order.
            int j = (ringPos + k) & (FftN - 1);
            fr[k] = ringI[j] * win[k]; fi[k] = ringQ[j] * win[k];
        }
        fft.Forward(fr, fi);
        // A fresh array per frame means a published frame is never overwritten.
        var db = new float[FftN];
        // 0.36 approximates the window's mean gain. 20·log10(4096·0.36) ≈ 63.4 dB is subtracted
        // from each bin.
        float norm = 20 * (float)Math.Log10(FftN * 0.36);
        for (int k = 0; k < FftN; k++)
        {
            float p = fr[k] * fr[k] + fi[k] * fi[k];
            specPow[k] = specPow[k] * 0.55f + p * 0.45f;
            // Moves bin k to k + N/2, placing DC at index 2048 in the middle of the display.
            int idx = (k + FftN / 2) & (FftN - 1);
            db[idx] = 10 * (float)Math.Log10(specPow[k] + 1e-20f) - norm;
        }
        Scope = new ScopeFrame { Db = db, Fs = TapFs[sp], Center = ScopeCenterHz, Seq = ++seq };
    }
}
