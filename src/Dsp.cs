using System;
using System.Numerics;
namespace IC7300Sdr;

/// <summary>
/// Vector helpers used by the FIR filters below.
/// </summary>
internal static class Vec
{
    /// <summary>
    /// Dot product of a[ao..ao+n) and b[bo..bo+n) — the FIR inner loop.
    /// Hardware SIMD (System.Numerics.Vector) when available, scalar loop for the rest.
    /// </summary>
    public static float Dot(float[] a, int ao, float[] b, int bo, int n)
    {
        int i = 0; float s = 0f;
        int w = Vector<float>.Count;
        if (Vector.IsHardwareAccelerated && n >= w)
        {
            var acc = Vector<float>.Zero;
            // Stops while a full vector still fits; the scalar loop below finishes the remaining n
            // mod w products.
            for (; i <= n - w; i += w)
                acc += new Vector<float>(a, ao + i) * new Vector<float>(b, bo + i);
            s = Vector.Sum(acc);
        }
        for (; i < n; i++) s += a[ao+i]*b[bo+i];
        return s;
    }
}

/// <summary>Iterative radix-2 FFT over complex data held in separate re/im arrays.</summary>
internal sealed class Fft
{
    public readonly int N;
    private readonly float[] cs, sn;
    private readonly int[] rev;

    public Fft(int n)
    {
        N = n; cs = new float[n/2]; sn = new float[n/2]; rev = new int[n];
        for (int i = 0; i < n/2; i++) { cs[i] = (float)Math.Cos(2*Math.PI*i/n); sn[i] = (float)-Math.Sin(2*Math.PI*i/n); }
        // n must be a power of two; the bit-reversal table and the butterflies assume it.
        int bits = (int)Math.Round(Math.Log(n, 2));
        for (int i = 0; i < n; i++) { int r = 0, x = i; for (int b = 0; b < bits; b++) { r = (r << 1) | (x & 1); x >>= 1; } rev[i] = r; }
    }

    public void Forward(float[] re, float[] im)
    {
        for (int i = 0; i < N; i++) { int j = rev[i]; if (j > i) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); } }
        for (int len = 2; len <= N; len <<= 1)
        {
            // k advances by N/len, so cs[k] and sn[k] equal exp(-j·2π·j/len) and all stages share
            // one table.
            int half = len >> 1, step = N / len;
            for (int i = 0; i < N; i += len)
            {
                int k = 0;
                for (int j = 0; j < half; j++, k += step)
                {
                    float c = cs[k], s = sn[k];
                    int a = i + j, bb = a + half;
                    float tre = re[bb] * c - im[bb] * s, tim = re[bb] * s + im[bb] * c;
                    re[bb] = re[a] - tre; im[bb] = im[a] - tim; re[a] += tre; im[a] += tim;
                }
            }
        }
    }
}

/// <summary>Numerically controlled oscillator for shifting a signal in frequency.</summary>
internal sealed class Nco
{
    private double re = 1, im = 0, cr = 1, ci = 0;
    public void SetFreq(double f, double fs) { double w = 2*Math.PI*f/fs; cr = Math.Cos(w); ci = Math.Sin(w); }
    /// <summary>out[n] = x[n] * exp(-j*w*n)  (a down-mix for +w)</summary>
    public void Mix(float[] xi, float[] xq, int n, float[] oi, float[] oq)
    {
        double r = re, im2 = im;
        for (int i = 0; i < n; i++)
        {
            float cr2 = (float)r, ci2 = (float)im2;
            // Multiplying by the conjugate of the phasor gives the down-shift.
            oi[i] = xi[i]*cr2 + xq[i]*ci2;
            oq[i] = xq[i]*cr2 - xi[i]*ci2;
            double nr = r*cr - im2*ci, ni = r*ci + im2*cr; r = nr; im2 = ni;
        }
        // Rescales the recursively rotated phasor back to length 1 once per block, so rounding
        // cannot make its amplitude drift over time.
        double m = Math.Sqrt(r*r + im2*im2); re = r/m; im = im2/m;
    }
}

/// <summary>Low-pass FIR filter + decimator (Blackman-windowed sinc).</summary>
internal sealed class Decimator
{
    private readonly int M, N;
    private readonly float[] h;
    private float[] bi, bq;   // history + new input buffers
    private int phase;
    public Decimator(int m, int taps, double fc)
    {
        M = m; N = taps; h = new float[N];
        int mid = (N-1)/2; double sum = 0;
        for (int n = 0; n < N; n++)
        {
            int k = n - mid;
            double sinc = k == 0 ? 2*fc : Math.Sin(2*Math.PI*fc*k)/(Math.PI*k);
            double win = 0.42 - 0.5*Math.Cos(2*Math.PI*n/(N-1)) + 0.08*Math.Cos(4*Math.PI*n/(N-1));
            h[n] = (float)(sinc*win); sum += h[n];
        }
        // Dividing by the tap sum sets the DC gain to exactly 1.
        for (int n = 0; n < N; n++) h[n] /= (float)sum;   // unity gain
        bi = new float[N-1+40000]; bq = new float[N-1+40000];
    }

    public int Process(float[] xi, float[] xq, int n, float[] yi, float[] yq)
    {
        if (bi.Length < (N-1)+n) { Array.Resize(ref bi,(N-1)+n); Array.Resize(ref bq,(N-1)+n); }
        Array.Copy(xi,0,bi,N-1,n); Array.Copy(xq,0,bq,N-1,n);
        int oc = 0, p = phase;
        while (p < n)
        {
            // h is symmetric, so this forward dot product equals the convolution. The window
            // ending at bi[p+N-1] is input sample p.
            yi[oc] = Vec.Dot(h, 0, bi, p, N); yq[oc] = Vec.Dot(h, 0, bq, p, N);
            oc++; p += M;
        }
        // Carries the leftover offset into the next block so outputs stay M apart across block
        // edges. M=5, n=12 gives outputs at 0, 5 and 10, then phase 3.
        phase = p - n;
        // Keeps the last N-1 inputs as history for the next block.
        Array.Copy(bi,n,bi,0,N-1); Array.Copy(bq,n,bq,0,N-1);
        return oc;
    }
}

/// <summary>
/// Shared decimation chain: 192 kHz → 96 → 48 → 24 kHz in x2 stages, with two
/// further taps taken off the 24 kHz level.
/// </summary>
internal sealed class DecChain
{
    public float[][] I = new float[6][], Q = new float[6][];
    public int[] Cnt = new int[6];
    private readonly Decimator d1 = new(2,15,0.22), d2=new(2,23,0.22), d3=new(2,45,0.25), d4=new(2,31,0.20), d5=new(5,61,0.10);

    public DecChain()
    {
        // Sized for level-0 blocks of up to 40000 samples. Each stage writes at most ceil(n/M)
        // outputs.
        int[] cap = {0,20000,10500,5500,3000,1500};
        for (int i=1;i<6;i++){ I[i]=new float[cap[i]]; Q[i]=new float[cap[i]]; }
    }

    /// <summary>Runs levels 192k→ up to `level` (1=96,2=48,3=24k).</summary>
    public void Run(float[] si, float[] sq, int n, int level)
    {
        I[0]=si;Q[0]=sq;Cnt[0]=n;
        if (level>=1) Cnt[1]=d1.Process(I[0],Q[0],Cnt[0],I[1],Q[1]);
        if (level>=2) Cnt[2]=d2.Process(I[1],Q[1],Cnt[1],I[2],Q[2]);
        if (level>=3) Cnt[3]=d3.Process(I[2],Q[2],Cnt[2],I[3],Q[3]);
    }
    /// <summary>
    /// Tap4 and Tap5 read level 3, so call them only after Run with level 3 on the same block.
    /// </summary>
    public void Tap4() => Cnt[4]=d4.Process(I[3],Q[3],Cnt[3],I[4],Q[4]);   // 24k → 12k
    public void Tap5() => Cnt[5]=d5.Process(I[3],Q[3],Cnt[3],I[5],Q[5]);   // 24k → 4.8k
}

/// <summary>
/// Complex bandpass FIR: a Blackman-windowed low-pass sinc translated to the
/// band centre, implemented as a complex × complex convolution.
/// </summary>
internal sealed class CFir
{
    private float[] hr = new float[1], hi = new float[1], bi = new float[2], bq = new float[2];
    private int n = 1, pos = 0;

    public void Design(double fs, double f1, double f2)
    {
        // The 20 Hz floor keeps the tap count finite when f2 ≤ f1.
        double bw = Math.Max(20, f2 - f1);
        // With fs 24000 and bw 200 this gives 540, forced odd to 541, then clamped to 511.
        int count = (int)(4.5 * fs / bw) | 1;               // odd length
        if (count < 129) count = 129; if (count > 511) count = 511;
        double fc = 0.5 * (f1 + f2);
        var hre = new float[count]; var him = new float[count];
        int mid = (count - 1) / 2;
        double fl = bw / fs;                                // low-pass cutoff as fraction of fs
        for (int i = 0; i < count; i++)
        {
            int k = i - mid;
            double sinc = k == 0 ? 1.0 : Math.Sin(Math.PI*fl*k)/(Math.PI*fl*k);
            double win = 0.42 - 0.5*Math.Cos(2*Math.PI*i/(count-1)) + 0.08*Math.Cos(4*Math.PI*i/(count-1));
            // fl·sinc is a low-pass spanning ±bw/2 with passband gain near 1. Shifted to fc, it
            // covers f1..f2.
            double lp = fl*sinc*win;
            double ang = 2*Math.PI*fc/fs * k;
            // complex convolution uses the reversed impulse (true translated bandpass)
            int ri = count-1-i;
            hre[ri] = (float)(lp*Math.Cos(ang)); him[ri] = (float)(lp*Math.Sin(ang));
        }
        hr=hre; hi=him; n=count;
        bi = new float[2*count]; bq = new float[2*count]; pos=0;
    }

    private void Push(float xi, float xq)
    {
        // Each sample is written twice, so bi[pos..pos+n) is always contiguous and oldest first,
        // matching the reversed taps.
        bi[pos]=xi; bi[pos+n]=xi;
        bq[pos]=xq; bq[pos+n]=xq;
        pos++; if (pos>=n) pos=0;
    }

    public void Process(float xi, float xq, out float yr, out float yi)
    {
        Push(xi,xq);
        float a = Vec.Dot(hr,0,bi,pos,n), b = Vec.Dot(hi,0,bq,pos,n);
        float c = Vec.Dot(hr,0,bq,pos,n), d = Vec.Dot(hi,0,bi,pos,n);
        // (hr + j·hi)(xi + j·xq) expanded into four real dot products.
        yr = a - b; yi = c + d;
    }

    /// <summary>Filters one sample and returns only the real part of the output.</summary>
    public float ProcessReal(float xi, float xq)
    {
        // ProcessReal still pushes the sample, so mixing it with Process keeps the history intact.
        Push(xi,xq);
        return Vec.Dot(hr,0,bi,pos,n) - Vec.Dot(hi,0,bq,pos,n);
    }
}

/// <summary>Direct-form biquad IIR (RBJ cookbook): low-pass and notch.</summary>
internal sealed class Biquad
{
    private double b0=1,b1,b2,a1,a2,z1,z2;
    public void Lowpass(double fs,double f,double q){double w=2*Math.PI*f/fs,sn=Math.Sin(w),cs=Math.Cos(w),al=sn/(2*q),A0=1+al;
        b0=(1-cs)/2/A0;b1=(1-cs)/A0;b2=b0;a1=-2*cs/A0;a2=(1-al)/A0;}
    public void Notch(double fs,double f,double q){double w=2*Math.PI*f/fs,cs=Math.Cos(w),al=Math.Sin(w)/(2*q),A0=1+al;
        b0=1/A0;b1=-2*cs/A0;b2=b0;a1=b1;a2=(1-al)/A0;}
    /// <summary>
    /// Transposed direct form II. z1 and z2 persist across calls and coefficient changes.
    /// </summary>
    public float Process(float x){double y=b0*x+z1;z1=b1*x-a1*y+z2;z2=b2*x-a2*y;return (float)y;}
}

/// <summary>
/// Spectral noise reduction: 256-sample sine-window analysis/synthesis with
/// 50% overlap, per-bin noise-floor tracking and a lower gain clamp of 0.08
/// applied to both parts of each bin.
/// </summary>
internal sealed class SpectralNr
{
    private const int N = 256, H = 128;
    private readonly Fft fft = new(N);
    private readonly float[] win = new float[N];
    private float[] hist = new float[N];      // last 256 input samples
    private readonly float[] ola = new float[N];
    private readonly float[] ready = new float[H];
    private readonly float[] re = new float[N], im = new float[N];
    private readonly float[] noise = new float[H+1], gain = new float[H+1];
    private int hop, rpos = H;
    private bool init;
    public float Level = 0.5f;                 // aggressiveness

    public SpectralNr()
    {
        for (int i = 0; i < N; i++) win[i] = (float)Math.Sin(Math.PI*(i+0.5)/N); // sine window
        for (int i = 0; i < gain.Length; i++) gain[i] = 1f;
    }

    /// <summary>One sample in, one denoised sample out.</summary>
    public float Process(float x)
    {
        Array.Copy(hist,1,hist,0,N-1); hist[N-1]=x;
        // Output lags input by one hop, and the first 128 samples are zero.
        float s = rpos<H ? ready[rpos++] : 0f;
        if (++hop >= H)
        {
            hop = 0; Frame(); rpos = 0;
        }
        return s;
    }

    private void Frame()
    {
        for (int i=0;i<N;i++){re[i]=hist[i]*win[i];im[i]=0;}
        fft.Forward(re,im);
        float over = 1f + 3f*Level;                 // Level slider: gentle..aggressive
        for (int k=0;k<=H;k++)
        {
            float mag = re[k]*re[k]+im[k]*im[k] + 1e-12f;
            // The estimate drops at once to any lower power but rises only 0.2% per frame, about
            // 2.7× over 500 frames.
            if (!init || mag < noise[k]) noise[k] = mag; else noise[k] *= 1.002f;  // track minimum
            // Level 0.5 gives over = 2.5, so a bin at 4× the noise gets 1 − 2.5/4 = 0.375.
            float raw = 1f - over*(noise[k]/mag);
            if (raw<0.08f) raw=0.08f;
            // Each frame moves the gain 40% of the way toward the new value.
            gain[k] = gain[k]*0.6f + raw*0.4f;
        }
        init=true;
        for (int k=0;k<=H;k++){re[k]*=gain[k];im[k]*=gain[k];}
        for (int k=1;k<H;k++){re[N-k]=re[k];im[N-k]=-im[k];} // conjugate mirror
        // The final conjugation is skipped because only re is used. The 1/N scale is applied
        // during overlap-add.
        for (int i=0;i<N;i++) im[i]=-im[i];                  // inverse via conj/FFT/conj
        fft.Forward(re,im);
        // The sine window is applied at analysis and synthesis, giving sin². Since sin² at i plus
        // sin² at i+128 equals 1, overlap-add restores unity gain.
        for (int i=0;i<N;i++) ola[i] += re[i]/N*win[i];
        // After this frame is added, the first half has all its overlap and is final.
        Array.Copy(ola,0,ready,0,H);
        Array.Copy(ola,H,ola,0,H);
        Array.Clear(ola,H,H);
    }
}

/// <summary>
/// LMS adaptive auto-notch: a delayed LMS predictor tracks steady tones so
/// constant birdies/carriers are cancelled while voice - which changes faster
/// than the prediction — passes through.
/// </summary>
internal sealed class LmsNotch
{
    private const int L = 48, D = 8;          // taps, delay
    private readonly float[] w = new float[L], buf = new float[L + D + 1];

    public float Process(float x)
    {
        // buf[L+D] is x, so the taps see only samples at least D+1 = 9 older.
        Array.Copy(buf,1,buf,0,buf.Length-1); buf[buf.Length-1]=x;   // buf.Length = L+D+1
        // Starting at 1e-6 keeps the step finite on silent input.
        float y=0f, p=1e-6f;
        for (int i=0;i<L;i++){ float xx=buf[i]; y+=w[i]*xx; p+=xx*xx; }
        float e = x - y;                                       // prediction from delayed samples
        // Dividing by input power makes the adaptation speed independent of signal level.
        float nmu = 0.004f / p;                                // normalised LMS
        for (int i=0;i<L;i++) w[i]+=nmu*e*buf[i];
        return e;
    }
}
