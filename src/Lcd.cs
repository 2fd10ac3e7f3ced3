/*
 * Draws a radio front panel into a WPF DrawingContext once per frame and sends pointer input back
 * to whatever was drawn. Draw paints the sections in a fixed order: status row, S-meter,
 * frequency, spectrum scope with waterfall, the audio scope in the compact layout, soft keys, then
 * any overlay. Each button or hot region drawn is appended to a pending hit list, and that list
 * replaces the live one only at the end of Draw. Click, Drag and Wheel search the live list from
 * last to first, so later-drawn overlays take input first. The spectrum and audio data come from
 * R.Rx, and both are resampled into arrays that the trace and the scrolling waterfall bitmaps
 * share.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IC7300Sdr
{
    /// <summary>Renders the 670x397 radio LCD.</summary>
    internal sealed class Lcd
    {
        /// <summary>
        /// SW x SH is the spectrum waterfall bitmap in pixels, and SW is also the scope width in
        /// DIPs. AW x AH is the audio waterfall bitmap.
        /// </summary>
        public const double W = 670, H = 397;
        const int SW = 635, SH = 120, AW = 346, AH = 40;
        /// <summary>
        /// Each brush is built once through Br and frozen, so every frame reuses the same
        /// instances.
        /// </summary>
        static readonly Brush Black = Br(0,0,0), White = Br(255,255,255), Gray = Br(150,160,175), Dim = Br(90,98,112),
            Orange = Br(255,170,40), Green = Br(70,255,90), Red = Br(235,40,40), Cyan = Br(120,210,255),
            Panel = Br(10,16,30,245), SpecBg = Br(3,8,22), Wave = Br(80,255,90),
            Light = Br(215,220,230), Light2 = Br(220,225,235);
        static readonly Pen GridPen = MkPen(30,45,75), SpecPen = MkPen(215,230,255), VfoPen = MkPen(70,255,90), BorderPen = MkPen(110,120,140), DimPen = MkPen(45,55,75);
        /// <summary>
        /// Grad runs its gradient at 90 degrees, so these buttons shade from the first colour at
        /// the top to the second at the bottom.
        /// </summary>
        static readonly Brush BtnOff = Grad(95,100,110, 45,48,56), BtnOn = Grad(70,140,235, 25,70,160), ModeBg = Grad(70,140,240, 20,80,190), FilBg = Grad(70,80,100, 25,32,48);
        static readonly Brush SpecFill = GradA();

        readonly Radio R;
        /// <summary>
        /// Set by Click when the pressed region is marked Spec. While it stays true, Drag keeps
        /// retuning to the pointer.
        /// </summary>
        public bool DragSpec;
        /// <summary>
        /// Sequence number of the last scope frame written into the waterfall, so the same frame
        /// never scrolls it twice.
        /// </summary>
        long lastSeq;
        /// <summary>
        /// Passed to FormattedText as pixels per DIP and included in the text cache key, so a
        /// change in it forces new text objects.
        /// </summary>
        public double Ppd = 1;

        /// <summary>
        /// One interactive rectangle recorded while drawing. Spec marks the spectrum area, where a
        /// press starts drag tuning.
        /// </summary>
        private sealed class Hit { public Rect Rc; public Action<Point> Click; public Action<int, Point> Wheel; public bool Spec; }
        /// <summary>
        /// hits serves input and holds the last completed frame. nxt is filled by the Draw in
        /// progress, and the two are swapped only when drawing finishes.
        /// </summary>
        List<Hit> hits = new(), nxt = new();

        /// <summary>
        /// Also called inside drawing code, where it makes a fresh frozen brush on every call.
        /// </summary>
        static SolidColorBrush Br(byte r, byte g, byte b, byte a = 255)
        { var s = new SolidColorBrush(Color.FromArgb(a, r, g, b)); s.Freeze(); return s; }
        static Pen MkPen(byte r, byte g, byte b, double t = 1) { var p = new Pen(Br(r, g, b), t); p.Freeze(); return p; }
        static Brush Grad(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2)
        { var gb = new LinearGradientBrush(Color.FromRgb(r1, g1, b1), Color.FromRgb(r2, g2, b2), 90); gb.Freeze(); return gb; }
        /// <summary>
        /// Fill for the spectrum trace, fading from mostly opaque blue at the top to nearly
        /// transparent at the bottom.
        /// </summary>
        static Brush GradA()
        { var gb = new LinearGradientBrush(Color.FromArgb(230, 90, 150, 255), Color.FromArgb(40, 10, 40, 140), 90); gb.Freeze(); return gb; }

        readonly Typeface TF = new("Arial"), TFB = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        readonly Dictionary<(string, double, bool, Brush, double), FormattedText> cache = new();
        FormattedText Ft(string s, double size, Brush b, bool bold)
        {
            var k = (s, size, bold, b, Ppd);
            // The cache key includes size, weight, brush and pixels per dip. The whole cache is
            // dropped past 900 entries to bound its size.
            if (!cache.TryGetValue(k, out var f)) { if (cache.Count > 900) cache.Clear(); f = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold ? TFB : TF, size, b, Ppd); cache[k] = f; }
            return f;
        }
        /// <summary>
        /// al 0 places the text's left edge at x, al 1 centres it on x, and al 2 puts its right
        /// edge at x. y is always the top of the text.
        /// </summary>
        void T(DrawingContext dc, string s, double x, double y, double size, Brush b, int al = 0, bool bold = false)
        {
            var f = Ft(s, size, b, bold);
            // Example: text 40 wide at x=100 starts at 60 when right-aligned and at 80 when
            // centred.
            double x0 = al == 2 ? x - f.Width : al == 1 ? x - f.Width / 2 : x;
            dc.DrawText(f, new Point(x0, y));
        }
        void Rect_(DrawingContext dc, Rect r, Brush b, Pen p = null, double rad = 3) => dc.DrawRoundedRectangle(b, p, r, rad, rad);
        /// <summary>
        /// Draws a rounded button and registers a hit whose click runs a, ignoring the point. With
        /// sub, a small cyan caption sits at the top and sub is drawn below it at the main size.
        /// The result is always true.
        /// </summary>
        bool B(DrawingContext dc, Rect r, string text, Action a, bool on = false, double size = 18, string sub = null)
        {
            Rect_(dc, r, on ? BtnOn : BtnOff, BorderPen, 4);
            // Centres the label using size*1.15 as the line height. Example: a 39-high button with
            // size 22 puts the text 6.85 below the top.
            if (sub == null) T(dc, text, r.X + r.Width / 2, r.Y + (r.Height - size * 1.15) / 2, size, White, 1);
            else { T(dc, text, r.X + r.Width / 2, r.Y + 2, 12, Cyan, 1); T(dc, sub, r.X + r.Width / 2, r.Y + 16, size, White, 1); }
            nxt.Add(new Hit { Rc = r, Click = _ => a() });
            return true;
        }
        /// <summary>
        /// Registers a region without drawing. A null click still counts as a hit in Click and ends
        /// the search there, which lets a panel swallow presses.
        /// </summary>
        void Hot(Rect r, Action<Point> click, Action<int, Point> wheel = null, bool spec = false) { nxt.Add(new Hit { Rc = r, Click = click, Wheel = wheel, Spec = spec }); }

        /// <summary>
        /// DragSpec is reset on every press and is then set only from the topmost hit under the
        /// point. A press that hits no region returns false.
        /// </summary>
        public bool Click(Point p) { DragSpec = false; for (int i = hits.Count - 1; i >= 0; i--) if (hits[i].Rc.Contains(p)) { DragSpec = hits[i].Spec; hits[i].Click?.Invoke(p); return true; } return false; }
        public void Drag(Point p) { if (DragSpec) TuneAt(p.X); }
        /// <summary>
        /// Hits under the point are searched from top to bottom. The first one with a wheel handler
        /// gets the event. A hit with a click but no wheel is passed over to those below it. A hit
        /// with neither stops the search. When no handler is found, the wheel goes to
        /// R.MultiRotate, so this always returns true.
        /// </summary>
        public bool Wheel(Point p, int dir)
        {
            for (int i = hits.Count - 1; i >= 0; i--) if (hits[i].Rc.Contains(p)) { if (hits[i].Wheel != null) { hits[i].Wheel(dir, p); return true; } if (hits[i].Click == null) break; }
            R.MultiRotate(dir); return true;
        }

        /// <summary>
        /// Half of the displayed span in Hz. The scope shows ScopeCenter plus or minus this value.
        /// </summary>
        double half => Radio.SpanHz[R.S.SpanIdx];

        /// <summary>
        /// Maps a scope x position to a frequency and tunes there, rounded to the tuning step.
        /// Steps under 100 Hz round to 10 Hz instead. Example: with half at 50 000 and the centre
        /// at 7 100 000, x = 21 + 635*0.75 gives 7 125 000.
        /// </summary>
        void TuneAt(double x)
        {
            if (R.Locked) return;
            double hz = R.ScopeCenter + ((x - 21) / SW - 0.5) * 2 * half;
            long step = R.Cur.Step < 100 ? 10 : R.Cur.Step;
            R.SetFreq((long)(Math.Round(hz / step) * step), true);
        }

        // --- spectrum ---
        readonly WriteableBitmap wf = new(SW, SH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        readonly WriteableBitmap awf = new(AW, AH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        readonly int[] wfPix = new int[SW * SH], awfPix = new int[AW * AH];
        /// <summary>
        /// Three 256-entry colour tables, chosen by R.S.Palette, which the soft keys label BLUE,
        /// FIRE and GRAY.
        /// </summary>
        readonly uint[][] pal = new uint[3][];

        // --- audio scope ---
        readonly Fft afft = new(2048);
        readonly float[] ar = new float[2048], ai = new float[2048], aspec = new float[AW];
        /// <summary>
        /// Minimum and maximum audio sample for each of the 258 waveform columns.
        /// </summary>
        readonly float[] wmin = new float[258], wmax = new float[258];
        DateTime lastAwf = DateTime.MinValue;
        /// <summary>
        /// Both waterfalls start filled with the first colour of the blue palette, so they show
        /// background until rows arrive.
        /// </summary>
        public Lcd(Radio r)
        {
            R = r;
            pal[0] = Pal(new[] { (0, 0, 25), (0, 0, 150), (0, 100, 255), (90, 210, 255), (255, 255, 255) });
            pal[1] = Pal(new[] { (0, 0, 0), (120, 0, 0), (255, 90, 0), (255, 220, 0), (255, 255, 255) });
            pal[2] = Pal(new[] { (0, 0, 0), (255, 255, 255) });
            for (int i = 0; i < wfPix.Length; i++) wfPix[i] = (int)pal[0][0];
            for (int i = 0; i < awfPix.Length; i++) awfPix[i] = (int)pal[0][0];
        }
        /// <summary>
        /// Spreads the colour stops evenly over 256 entries and interpolates linearly between them.
        /// Example with 5 stops: i=128 gives t of about 2.008, which lands just past stop 2. For
        /// i=255, a is clamped to 3 with f=1, so the last entry equals the last stop exactly.
        /// </summary>
        static uint[] Pal((int r, int g, int b)[] st)
        {
            var o = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                double t = i / 255.0 * (st.Length - 1); int a = Math.Min(st.Length - 2, (int)t); double f = t - a;
                int r = (int)(st[a].r + (st[a + 1].r - st[a].r) * f), g = (int)(st[a].g + (st[a + 1].g - st[a].g) * f), b = (int)(st[a].b + (st[a + 1].b - st[a].b) * f);
                // Packed as 0x00RRGGBB, which is the Bgr32 order on little-endian memory.
                o[i] = (uint)((r << 16) | (g << 8) | b);
            }
            return o;
        }
        readonly float[] row = new float[SW];
        float floorSm = -100;
        DateTime lastWf = DateTime.MinValue;
        /// <summary>
        /// Resamples the receiver's dB bins onto one value per screen column, updates the smoothed
        /// noise floor, and scrolls the waterfall when a new frame is due. When there is no scope
        /// data, row keeps its previous values.
        /// </summary>
        void UpdateScope()
        {
            var sh = R.Rx.Scope; if (sh == null) return;
            double lo = R.ScopeCenter - half, hi = R.ScopeCenter + half;
            double n = sh.Db.Length;
            for (int x = 0; x < SW; x++)
            {
                double fa = lo + (hi - lo) * x / SW;
                double fb = lo + (hi - lo) * (x + 1) / SW;
                // b0 and b1 are the fractional bin positions of the column's edges. sh.Center maps
                // to bin n/2, and sh.Fs is the width the whole array covers. Example: n=1024,
                // Fs=96 000 and a frequency 10 kHz above the centre gives bin of about 618.7.
                double b0 = (fa - sh.Center) / sh.Fs * n + 0.5 * n, b1 = (fb - sh.Center) / sh.Fs * n + 0.5 * n;
                int i0 = (int)Math.Floor(b0), i1 = (int)Math.Floor(b1);
                float v;
                // A column completely outside the data gets -150, which also marks it for the
                // floor check below.
                if (i1 < 0 || i0 >= n - 1) v = -150;
                else if (i1 <= i0) { int ii = Math.Max(0, i0); float f = (float)(b0 - i0); v = sh.Db[ii] * (1 - f) + sh.Db[Math.Min((int)n - 1, ii + 1)] * f; }
                else { v = -150; for (int ii = Math.Max(0, i0); ii <= Math.Min((int)n - 1, i1); ii++) if (sh.Db[ii] > v) v = sh.Db[ii]; }
                row[x] = v;
            }
            // floor tracks lower percentile (robust to peaks)
            var sorted = (float[])row.Clone(); Array.Sort(sorted); float lower = sorted[127];
            // sorted[127] is the 128th lowest of 635 columns, roughly the 20th percentile. The
            // floor follows it with 8% weight per update and ignores it while it is still the -150
            // fill value.
            if (lower > -149) floorSm = floorSm * 0.92f + lower * 0.08f;
            // A waterfall row is added only for a new scope sequence and at least 50 ms after the
            // last row, which limits it to about 20 rows a second.
            if (sh.Seq != lastSeq && (DateTime.Now - lastWf).TotalMilliseconds > 50)
            {
                lastSeq = sh.Seq; lastWf = DateTime.Now;
                // Copying within the same array moves every row down by one, and the oldest row
                // drops off the bottom.
                Array.Copy(wfPix, 0, wfPix, SW, SW * SH - SW);
                var p = pal[R.S.Palette];
                for (int x = 0; x < SW; x++)
                {
                    int v = (int)Math.Max(0, Math.Min(255, Norm(row[x]) * 255));
                    wfPix[x] = (int)p[v];
                }
                wf.WritePixels(new Int32Rect(0, 0, SW, SH), wfPix, SW * 4, 0);
            }
        }

        /// <summary>
        /// Maps dB to a 0..1 fraction over a 70 dB window. With AutoRef the window starts 6 dB
        /// under the tracked floor, otherwise at -115 dB, and both are lowered by R.S.Ref. Example:
        /// floor -100 and Ref 0 give a reference of -106, so -71 dB maps to 0.5.
        /// </summary>
        double Norm(float db)
        {
            double refDb = (R.S.AutoRef ? floorSm - 6 : -115) - R.S.Ref;
            return (db - refDb) / 70.0;
        }

        // --- drawing ---
        static string F(double hz, int dec) => (hz / 1e6).ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// y0 is the spectrum top and hs its height. y1 is the waterfall top and hw how much of it
        /// shows. ylab is where the grid labels go.
        /// </summary>
        void Scope(DrawingContext dc, double y0, double hs, double y1, double hw, double ylab)
        {
            const double x0 = 21, w = SW;
            double hz0 = R.ScopeCenter - half, span = 2 * half;
            double hz1 = hz0 + span, wh = hs + hw;
            dc.DrawRectangle(SpecBg, null, new Rect(x0, y0, w, wh));
            for (int i = 1; i < 4; i++) dc.DrawLine(DimPen, new Point(x0, y0 + hs * i / 4), new Point(x0 + w, y0 + hs * i / 4));
            // grid
            double[] cand = { 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000, 500000, 1000000 };
            // Picks the smallest candidate step that gives at most 8 divisions. Example: a 100 kHz
            // span rejects 10 kHz (10 divisions) and takes 20 kHz (5). Wider spans fall back to 1
            // MHz.
            double step = cand[^1]; foreach (var c in cand) if (span / c <= 8) { step = c; break; }
            // Sets enough MHz decimals to show the step. A 20 kHz step gets 2, as in 7.12.
            int dec = step >= 1e6 ? 0 : step >= 1e5 ? 1 : step >= 1e4 ? 2 : step >= 1e3 ? 3 : 4;
            // First gridline at the lowest multiple of the step that is at or right of the left
            // edge.
            double g0 = Math.Ceiling(hz0 / step) * step;
            for (double f = g0; f <= hz1; f += step)
            {
                double x = x0 + (f - hz0) / span * w;
                dc.DrawLine(GridPen, new Point(x, y0), new Point(x, y0 + wh));
                T(dc, F(f, dec), x, ylab, 12, Light, 1);
            }
            T(dc, F(hz0, 3), x0, y0 - 16, 12, Gray, 0);
            T(dc, F(hz1, 3), x0 + w, y0 - 16, 12, Gray, 2);
            // trace
            var geo = new StreamGeometry(); var gl = new StreamGeometry();
            using (var g = geo.Open())
            using (var lg = gl.Open())
            {
                // The filled figure starts on the baseline and closes there, so the trace is
                // filled down to the bottom. gl is a separate open line for the outline.
                g.BeginFigure(new Point(x0, y0 + hs), true, true);
                for (int x = 0; x < w; x++)
                {
                    double v = Math.Max(0, Math.Min(1, Norm(row[x])));
                    // v=1 reaches 2 DIPs below the top, and v=0 stays on the baseline.
                    double py = y0 + hs - v * (hs - 2);
                    g.LineTo(new Point(x0 + x, py), true, false);
                    if (x == 0) lg.BeginFigure(new Point(x0, py), false, false); else lg.LineTo(new Point(x0 + x, py), true, false);
                }
                g.LineTo(new Point(x0 + w, y0 + hs), true, false);
            }
            geo.Freeze(); gl.Freeze();
            dc.DrawGeometry(SpecFill, null, geo);
            dc.DrawGeometry(null, SpecPen, gl);
            // waterfall
            dc.PushClip(new RectangleGeometry(new Rect(x0, y1, w, hw)));
            // The whole bitmap is drawn and clipped to hw, so the compact layout shows only the
            // newest rows at the top.
            dc.DrawImage(wf, new Rect(x0, y1, w, SH));
            dc.Pop();
            dc.DrawLine(DimPen, new Point(x0, y1), new Point(x0 + w, y1));
            // filter passband
            R.Passband(out float lo, out float hi);
            double px0 = Math.Max(x0, X(R.Cur.Hz + lo)), px1 = Math.Min(x0 + w, X(R.Cur.Hz + hi));
            if (px1 > px0) dc.DrawRectangle(Br(255, 255, 255, 28), null, new Rect(px0, y0, px1 - px0, wh));
            // VFO marker
            double vx = X(R.Cur.Hz);
            // The VFO line and triangle are drawn only while the VFO falls inside the displayed
            // span.
            if (vx >= x0 && vx <= x0 + w)
            {
                dc.DrawLine(VfoPen, new Point(vx, y0), new Point(vx, y0 + wh));
                var tri = new StreamGeometry(); using (var g = tri.Open()) { g.BeginFigure(new Point(vx - 5, y0), true, true); g.LineTo(new Point(vx + 5, y0), true, false); g.LineTo(new Point(vx, y0 + 7), true, false); }
                tri.Freeze(); dc.DrawGeometry(Green, null, tri);
            }
            // disconnected status
            if (!R.Rx.Connected) T(dc, R.Rx.Status, x0 + 317, y0 + hs / 2 - 6, 22, Orange, 1, true);
            // Registered after the scope is drawn, so overlays added later still take priority. A
            // click tunes, and Spec enables drag tuning. A positive wheel step lowers SpanIdx,
            // kept within 0..7.
            Hot(new Rect(x0, y0, w, wh), p => TuneAt(p.X), (d, _) => R.S.SpanIdx = Math.Max(0, Math.Min(7, R.S.SpanIdx - d)), true);

            double X(double f) => x0 + (f - hz0) / span * w;
        }

        void TopRow(DrawingContext dc)
        {
            var s = R.S; var v = R.Cur;
            Rect_(dc, new Rect(98, 10, 111, 40), ModeBg, MkPen(190, 215, 255, 1), 5);
            T(dc, Radio.ModeNames[(int)v.Mode], 98 + 111 / 2.0, 14, 27, White, 1);
            Hot(new Rect(98, 10, 111, 40), _ => R.Ov = OvKind.Mode);

            // filter symbol: cap width tracks filter width
            var pen = MkPen(255, 255, 255, 1.6);
            // Filter width over 6000 Hz, clamped to 0.25..1, sets the symbol's half-width from
            // 16.5 to 36. Example: 2400 Hz gives 0.4 and a half-width of 20.4.
            double tw = Math.Max(0.25, Math.Min(1.0, R.Width(v.Mode, v.Fil) / 6000.0));
            double cx = 252, hwv = 10 + 26 * tw;
            dc.DrawLine(pen, new Point(215, 38), new Point(cx - hwv - 12, 38));
            dc.DrawLine(pen, new Point(cx - hwv - 12, 38), new Point(cx - hwv, 20));
            dc.DrawLine(pen, new Point(cx - hwv, 20), new Point(cx + hwv, 20));
            dc.DrawLine(pen, new Point(cx + hwv, 20), new Point(cx + hwv + 12, 38));
            dc.DrawLine(pen, new Point(cx + hwv + 12, 38), new Point(290, 38));
            Rect_(dc, new Rect(298, 12, 75, 38), FilBg, BorderPen, 4);
            T(dc, "FIL" + v.Fil, 298 + 75 / 2.0, 15, 24, White, 1);
            Hot(new Rect(298, 12, 75, 38), _ => R.Ov = OvKind.Fil);

            // clock
            var now = DateTime.Now;
            T(dc, now.ToString(s.Clock24 ? "HH:mm" : "hh:mm", System.Globalization.CultureInfo.InvariantCulture), 652, 12, 21, White, 2);
            // OVF badge shown only while the receiver reports overload.
            if (R.Rx.Overload) { Rect_(dc, new Rect(23, 12, 62, 26), Red); T(dc, "OVF", 54, 14, 19, White, 1, true); }

            // Shows the memory channel in memory mode, otherwise VFO A when R.S.Cur is 0 and B for
            // any other value.
            string vfo = s.MemMode ? "M-CH " + s.MemCh : "VFO " + (s.Cur == 0 ? "A" : "B");
            T(dc, vfo, 418, 38, 21, White);
            T(dc, Plan.BandOf(v.Hz).Name, 520, 42, 15, Gray);
            Hot(new Rect(412, 36, 140, 26), _ => R.Ov = OvKind.Band);

            // second line of status
            var st = new List<string>();
            if (s.Nb) st.Add("NB");
            if (s.Nr) st.Add("NR");
            if (s.NotchMode == 1) st.Add("A-NOTCH");
            if (s.NotchMode == 2) st.Add("NOTCH");
            if (s.PAmp > 0) st.Add("P.AMP" + s.PAmp);
            if (s.Att) st.Add("ATT");
            if (s.RitOn) st.Add($"RIT{(s.RitHz >= 0 ? "+" : "")}{s.RitHz}");
            if (s.Split) st.Add("SPLIT");
            // R.S.Agc indexes a four-entry table, so it must stay within 0..3. The FUNCTION
            // overlay cycles it modulo 4.
            st.Add(new[] { "AGC-OFF", "AGC-F", "AGC-M", "AGC-S" }[s.Agc]);
            if (R.Scanning) st.Add("SCAN");
            if (R.Recording) st.Add("REC");
            if (R.Locked) st.Add("LOCK");
            if (s.AutoMode) st.Add("AUTO");
            if (R.Rx.DirectActive) st.Add("HF-DS");
            if (R.Rx.Lost > 0) st.Add("LOST " + R.Rx.Lost);
            if (R.Rx.CpuPct >= 60) st.Add("CPU " + R.Rx.CpuPct + "%");
            // wrap onto a second row so the MULTI prompt has space to the right
            double x2 = 462, y2 = 60;
            foreach (var t in st)
            {
                var f = Ft(t, 13, Orange, true);
                if (x2 + f.Width > 658) { x2 = 462; y2 += 16; }
                dc.DrawText(f, new Point(x2, y2));
                x2 += f.Width + 9;
            }
            // The MULTI prompt shows while its timer runs or while a MULTI function is selected.
            if (DateTime.Now < R.MultiUntil || R.Multi != MultiT.Off)
                T(dc, "MULTI: " + R.MultiText(), 337, 101, 12, Cyan, 1);
        }

        /// <summary>
        /// 25 segments at a 5 DIP pitch. Segments 13 and up are red. Example: a fraction of 0.5
        /// gives 12.5, so segments 0 to 12 light and all of them are blue. Label positions are
        /// fractions of the bar's 125 DIP length.
        /// </summary>
        void SMeter(DrawingContext dc)
        {
            T(dc, "S/Po", 28, 78, 13, Gray);
            double left = 88, right = 125, f = R.SFrac();
            for (int i = 0; i < 25; i++)
            {
                bool on = f * 25 > i; bool hot = i >= 13;
                dc.DrawRectangle(on ? (hot ? Red : Br(70, 170, 255)) : Br(28, 38, 55), null, new Rect(left + i * 5, 84, 4, 10));
            }
            T(dc, "1", left + (0.058) * right, 67, 11, White, 1);
            T(dc, "5", left + (0.289) * right, 67, 11, White, 1);
            T(dc, "9", left + (0.52) * right, 67, 11, White, 1);
            T(dc, "+20", left + (0.68) * right, 96, 10, Red, 1);
            T(dc, "+40", left + (0.84) * right, 96, 10, Red, 1);
            T(dc, "+60", left + right - 6, 96, 10, Red, 1);
        }

        void Freq(DrawingContext dc)
        {
            string s = Radio.FmtFreq(R.Cur.Hz, R.Cur.Step < 10);
            double sz = FreqSize(s);
            var f = Ft(s, sz, White, false);
            // Centred on x=351. Smaller fonts sit a little lower: size 36 puts the top at 61.8.
            dc.DrawText(f, new Point(351 - f.Width / 2, 60 - (sz - 54) * 0.1));
            // tap: keypad ; wheel: step on selected digit
            Hot(new Rect(240, 56, 222, 58), _ => { R.Ov = OvKind.Keypad; R.KeyBuf = ""; }, (d, p) => FreqWheel(d, p.X));
        }

        /// <summary>
        /// Measures the widths of growing prefixes to find the character under x, defaulting to the
        /// last one. Then it walks from the right, skipping dots, with the rightmost digit worth 1
        /// Hz when Hz are shown and 10 otherwise, each further digit worth ten times more. The
        /// frequency changes by that value times dir. If the pointer is over a dot, nothing
        /// changes.
        /// </summary>
        void FreqWheel(int dir, double x)
        {
            if (R.Locked) return;
            bool hz = R.Cur.Step < 10;
            string s = Radio.FmtFreq(R.Cur.Hz, hz);
            double sz = FreqSize(s), w = Ft(s, sz, White, false).Width;
            double x0 = 351 - w / 2;
            int sel = s.Length - 1;
            for (int i = 0; i < s.Length; i++)
            {
                double seg = x0 + Ft(s.Substring(0, i + 1), sz, White, false).Width;
                if (x <= seg) { sel = i; break; }
            }
            long m = hz ? 1 : 10;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (s[i] == '.') continue;
                if (i == sel) { R.SetFreq(R.Cur.Hz + dir * m, true); return; }
                m *= 10;
            }
        }

        /// <summary>
        /// Up to 8 characters use 54. Longer strings shrink to keep about 432 DIPs wide: 10
        /// characters give 43.2, and 16 or more stop at 28.
        /// </summary>
        static double FreqSize(string s) => s.Length <= 8 ? 54 : Math.Max(28, 432.0 / s.Length);

        /// <summary>
        /// Takes the 2048 samples just before AudioPos from the ring buffer and applies a Hann
        /// window. The &amp; mask wraps indices, including negative ones, which works only when
        /// AudioHist's length is a power of two.
        /// </summary>
        void CaptureAudio()
        {
            var rx = R.Rx; int n = 2048, mask = rx.AudioHist.Length - 1;
            int p0 = rx.AudioPos;
            for (int i = 0; i < n; i++) { double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)); ar[i] = rx.AudioHist[(p0 - n + i) & mask] * (float)w; ai[i] = 0; }
            afft.Forward(ar, ai);
            // The reference falls as the level falls, and ATT raises it by 20 dB. Example: level
            // -10 gives -120, or -100 with ATT on.
            double refDb = -100 - (R.S.AudioLevel + 30) - (R.AttAudio ? -20 : 0);
            for (int x = 0; x < AW; x++)
            {
                // The 346 columns span FFT bins 0 to 170, interpolated between neighbours, so k+1
                // never goes past 171.
                double f = x / 346.0 * 170;
                double fl = Math.Floor(f); int k = (int)fl;
                float m0 = (float)Math.Sqrt(ar[k] * ar[k] + ai[k] * ai[k]), m1 = (float)Math.Sqrt(ar[k + 1] * ar[k + 1] + ai[k + 1] * ai[k + 1]);
                double mag = m0 + (m1 - m0) * (f - fl);
                // The 1e-9 keeps the logarithm finite when a bin is zero.
                double db = 20 * Math.Log10(mag / 512 + 1e-9);
                aspec[x] = (float)Math.Max(0, Math.Min(1, (db - refDb) / 70));
            }
            // The audio waterfall adds at most one row every 60 ms and scrolls like the spectrum
            // one.
            if ((DateTime.Now - lastAwf).TotalMilliseconds > 60)
            {
                lastAwf = DateTime.Now;
                Array.Copy(awfPix, 0, awfPix, AW, AW * AH - AW);
                var p = pal[R.S.Palette];
                for (int x = 0; x < AW; x++) awfPix[x] = (int)p[(int)(aspec[x] * 255)];
                awf.WritePixels(new Int32Rect(0, 0, AW, AH), awfPix, AW * 4, 0);
            }
            // waveform min/max over history
            int pass = Math.Max(1, (int)(48 * Radio.TimeMs[R.S.AudioTimeIdx] * 4 / 258));
            for (int i = 0; i < 258; i++)
            {
                int a = p0 - (258 - i) * pass; float mn = 0, mx = 0;
                for (int k = 0; k < pass; k++) { float v = rx.AudioHist[(a + k) & mask]; if (v < mn) mn = v; if (v > mx) mx = v; }
                wmin[i] = mn; wmax[i] = mx;
            }
        }

        /// <summary>
        /// While HOLD is on, CaptureAudio is skipped and the last spectrum and waveform stay on
        /// screen.
        /// </summary>
        void AudioScope(DrawingContext dc)
        {
            var s = R.S;
            T(dc, "AUDIO SCOPE", 337, 208, 17, Light2, 1);
            T(dc, R.AttAudio ? "ATT ON" : "ATT OFF", 27, 211, 12, R.AttAudio ? White : Dim);
            T(dc, "HOLD", 150, 211, 12, R.HoldAudio ? White : Dim);
            var fb = new Rect(27, 230, AW, 86); var wv = new Rect(390, 230, 258, 86);
            dc.DrawRectangle(SpecBg, BorderPen, fb); dc.DrawRectangle(SpecBg, BorderPen, wv);
            double g = 46, yamp = 40;
            if (!R.HoldAudio) CaptureAudio();
            // filled spectrum + waterfall
            var fg = new StreamGeometry();
            // The filled audio spectrum uses the top g DIPs of the left box.
            using (var c = fg.Open()) { c.BeginFigure(new Point(fb.X + 1, fb.Y + g), true, true); for (int x = 0; x < 344; x++) c.LineTo(new Point(fb.X + 1 + x, fb.Y + g - aspec[x] * (g - 3)), true, false); c.LineTo(new Point(fb.X + AW - 2, fb.Y + g), true, false); }
            fg.Freeze(); dc.DrawGeometry(Br(70, 150, 255, 200), null, fg);
            // Only 39 of the 40 waterfall rows show below the trace.
            dc.PushClip(new RectangleGeometry(new Rect(fb.X + 1, fb.Y + g, 344, 39)));
            dc.DrawImage(awf, new Rect(fb.X + 1, fb.Y + g, AW, AH));
            dc.Pop();
            // waveform
            double amp = 3 * Math.Pow(10, (s.AudioLevel + 30) / 20.0) / (R.AttAudio ? 10 : 1);
            double yc = wv.Y + 43;
            dc.DrawLine(MkPen(30, 90, 40), new Point(wv.X + 1, yc), new Point(wv.X + 257, yc));
            var wp = MkPen(80, 255, 90);
            // The half-DIP extra length keeps flat columns visible as a dot.
            for (int i = 0; i < 257; i++)
            {
                double mn = Math.Max(-1, Math.Min(1, wmin[i] * amp)), mx = Math.Max(-1, Math.Min(1, wmax[i] * amp));
                dc.DrawLine(wp, new Point(wv.X + 1 + i, yc - mx * yamp), new Point(wv.X + 1 + i, yc - mn * yamp + 0.5));
            }
            // axis
            string[] ax = { "0", "1.0", "2.0", "3.0", "4.0kHz" };
            // The first label is left-aligned, the last right-aligned, and the rest centred on
            // their quarter marks.
            for (int i = 0; i < 5; i++) T(dc, ax[i], fb.X + i * AW / 4.0, 317, 11, White, i == 0 ? 0 : i == 4 ? 2 : 1);
            T(dc, "LEVEL:" + s.AudioLevel + "dB", 440, 317, 11, White, 1);
            T(dc, Radio.TimeMs[s.AudioTimeIdx] + "ms/Div", 590, 317, 11, White, 1);
        }

        /// <summary>
        /// R.S.Expd chooses between the audio-scope keys and the scope-settings keys.
        /// </summary>
        void SoftKeys(DrawingContext dc)
        {
            var s = R.S;
            double[] xs = { 20, 148, 275, 404, 531 }; double bw = 125, bh = 39, y = 331;
            Rect rc(int i) => new Rect(xs[i], y, bw, bh);
            if (!s.Expd)
            {
                B(dc, rc(0), "ATT", () => R.AttAudio = !R.AttAudio, R.AttAudio, 22);
                B(dc, rc(1), "HOLD", () => R.HoldAudio = !R.HoldAudio, R.HoldAudio, 22);
                // Steps down 10 dB per press and wraps to -10 once at -40 or below: -10, -20, -30,
                // -40, -10.
                B(dc, rc(2), "LEVEL", () => s.AudioLevel = s.AudioLevel <= -40 ? -10 : s.AudioLevel - 10, false, 22);
                B(dc, rc(3), "TIME", () => s.AudioTimeIdx = (s.AudioTimeIdx + 1) % 3, false, 22);
                B(dc, rc(4), "EXPD/SET", () => s.Expd = true, false, 22);
            }
            else
            {
                // Cycles through the eight span indices. The caption shows the half-span in kHz.
                B(dc, rc(0), "SPAN", () => s.SpanIdx = (s.SpanIdx + 1) % 8, sub: "±" + (Radio.SpanHz[s.SpanIdx] / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k");
                // Switching to FIX saves the current frequency as the fixed centre.
                B(dc, rc(1), "MODE", () => { s.ScopeFix = !s.ScopeFix; if (s.ScopeFix) s.FixCenter = R.Cur.Hz; }, sub: s.ScopeFix ? "FIX" : "CENTER");
                B(dc, rc(2), "REF", () => s.AutoRef = !s.AutoRef, sub: s.AutoRef ? "AUTO" : s.Ref + "dB");
                // Added after the REF button, so it sits on top: a click toggles auto the same
                // way, and the wheel sets manual mode and moves Ref by 2 dB, kept within -30..30.
                Hot(rc(2), _ => s.AutoRef = !s.AutoRef, (d, _) => { s.AutoRef = false; s.Ref = Math.Max(-30, Math.Min(30, s.Ref + d * 2)); });
                B(dc, rc(3), "WF PALETTE", () => s.Palette = (s.Palette + 1) % 3, sub: new[] { "BLUE", "FIRE", "GRAY" }[s.Palette]);
                B(dc, rc(4), "EXPD/SET", () => s.Expd = false, true, 22);
            }
        }

        /// <summary>
        /// The panel's hit region has no handler, so presses on empty panel space are swallowed and
        /// the wheel search stops here.
        /// </summary>
        void Frame(DrawingContext dc, string title)
        {
            var r = new Rect(14, 54, 642, 272);
            dc.DrawRoundedRectangle(Panel, MkPen(120, 140, 180, 1.5), r, 6, 6);
            T(dc, title, 337, 58, 20, Cyan, 1, true);
            Hot(r, null);
        }

        void Grid(DrawingContext dc, string title, List<(string, bool, Action)> items, int cols, double bw, double bh)
        {
            Frame(dc, title);
            // Centres cols columns across the width and fills rows left to right. Example: MODE
            // with 3 columns of 200 starts at x=29.
            double x0 = (W - cols * (bw + 6)) / 2 + 3, y0 = 92;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                double x = x0 + (i % cols) * (bw + 6), y = y0 + (i / cols) * (bh + 6);
                B(dc, new Rect(x, y, bw, bh), it.Item1, () => it.Item3(), it.Item2, 17);
            }
        }

        void Overlay(DrawingContext dc)
        {
            var s = R.S; var v = R.Cur;
            switch (R.Ov)
            {
                case OvKind.Mode:
                    var ml = new List<(string, bool, Action)>();
                    // m copies i, so each button's lambda keeps its own mode.
                    for (int i = 0; i < 9; i++) { int m = i; ml.Add((Radio.ModeNames[i], (int)v.Mode == i, () => { v.Mode = (RxMode)m; R.Ov = OvKind.None; })); }
                    Grid(dc, "MODE", ml, 3, 200, 58); break;
                case OvKind.Fil:
                    Frame(dc, "FILTER");
                    for (int i = 1; i <= 3; i++) { int f = i; B(dc, new Rect(40 + (i - 1) * 205, 100, 195, 70), "FIL" + i, () => v.Fil = f, v.Fil == i, 20, R.Width(v.Mode, i) + " Hz"); }
                    T(dc, "WIDTH  " + R.Width(v.Mode, v.Fil) + " Hz", 337, 190, 24, White, 1);
                    B(dc, new Rect(200, 230, 120, 50), "-", () => R.AdjustWidth(-1), size: 26);
                    B(dc, new Rect(350, 230, 120, 50), "+", () => R.AdjustWidth(+1), size: 26);
                    B(dc, new Rect(280, 288, 110, 32), "OK", () => R.Ov = OvKind.None, size: 18);
                    break;
                case OvKind.Band:
                    var bl = new List<(string, bool, Action)>();
                    var cur = Plan.BandOf(v.Hz);
                    foreach (var b in Plan.Bands) { var bb = b; bl.Add((bb.Name, bb == cur, () => { R.GoBand(bb); R.Ov = OvKind.None; })); }
                    Grid(dc, "BAND", bl, 6, 98, 50); break;
                case OvKind.Keypad: Keypad(dc); break;
                case OvKind.Function:
                    var fl = new List<(string, bool, Action)>
                    {
                        ("AGC " + new[] { "OFF", "FAST", "MID", "SLOW" }[s.Agc], false, () => s.Agc = (s.Agc + 1) % 4),
                        ("TS " + v.Step, false, () => { int i = Array.IndexOf(Radio.Steps, v.Step); v.Step = Radio.Steps[(i + 1) % Radio.Steps.Length]; }),
                        ("BAND SCAN", R.Scanning && R.ScanKind == 0, () => { if (R.Scanning) R.Scanning = false; else R.StartScan(0); R.Ov = OvKind.None; }),
                        ("MEMO SCAN", R.Scanning && R.ScanKind == 1, () => { if (R.Scanning) R.Scanning = false; else R.StartScan(1); R.Ov = OvKind.None; }),
                        ("REC", R.Recording, () => R.ToggleRec()),
                        ("BAND", false, () => R.Ov = OvKind.Band),
                        ("MODE", false, () => R.Ov = OvKind.Mode),
                        ("FIL", false, () => R.Ov = OvKind.Fil),
                        ("AUTO TUNE", false, () => { R.Ov = OvKind.None; R.AutoTune(); }),
                        ("LOCK", R.Locked, () => R.Locked = !R.Locked),
                        ("A=B", false, () => R.Long(Btn.AB)),
                        ("SPLIT", s.Split, () => s.Split = !s.Split),
                    };
                    Grid(dc, "FUNCTION", fl, 4, 150, 56); break;
                case OvKind.Quick:
                    var ql = new List<(string, bool, Action)>
                    {
                        ("AUTO MODE", s.AutoMode, () => s.AutoMode = !s.AutoMode),
                        ("AUTO GAIN", s.AutoGain, () => s.AutoGain = !s.AutoGain),
                        ("NB", s.Nb, () => s.Nb = !s.Nb),
                        ("NR", s.Nr, () => s.Nr = !s.Nr),
                        ("NOTCH " + new[] { "OFF", "AUTO", "MAN" }[s.NotchMode], s.NotchMode > 0, () => s.NotchMode = (s.NotchMode + 1) % 3),
                        ("P.AMP " + s.PAmp, s.PAmp > 0, () => s.PAmp = (s.PAmp + 1) % 3),
                        ("ATT", s.Att, () => s.Att = !s.Att),
                        ("RIT", s.RitOn, () => s.RitOn = !s.RitOn),
                    };
                    Grid(dc, "QUICK", ql, 4, 150, 56); break;
                case OvKind.Menu: MenuView(dc, "MENU", R.MenuList); break;
                case OvKind.ScopeSet: MenuView(dc, "M.SCOPE  (SCOPE SET)", R.ScopeList); break;
            }
            // A toast is drawn over any overlay, near the bottom of the panel.
            if (R.Toast != "")
            {
                var f = Ft(R.Toast, 17, Orange, true);
                dc.DrawRoundedRectangle(Br(0, 0, 0, 215), MkPen(255, 170, 40), new Rect(337 - f.Width / 2 - 12, 280, f.Width + 24, 30), 5, 5);
                dc.DrawText(f, new Point(337 - f.Width / 2, 285));
            }
        }

        void Keypad(DrawingContext dc)
        {
            Frame(dc, "F-INP   (MHz con '.', altrimenti kHz)");
            dc.DrawRectangle(Black, BorderPen, new Rect(200, 84, 270, 40));
            T(dc, R.KeyBuf.Length == 0 ? "_" : R.KeyBuf, 460, 86, 30, White, 2);
            // A 4x4 layout. The two empty entries leave blank places.
            string[] keys = { "7", "8", "9", "BS", "4", "5", "6", "CLR", "1", "2", "3", "ENT", "0", ".", "", "" };
            for (int i = 0; i < 16; i++)
            {
                if (keys[i] == "") continue;
                string k = keys[i];
                double x = 200 + (i % 4) * 70, y = 130 + (i / 4) * 48, bw = 64, bh = 42;
                // BS removes the last character, CLR empties the buffer, a dot is added only once,
                // and digits stop at 12 characters.
                if (k == "ENT") B(dc, new Rect(x, y, bw, bh), "ENT", () => R.KeypadEnter(), true);
                else B(dc, new Rect(x, y, bw, bh), k, () => { if (k == "BS") { if (R.KeyBuf.Length > 0) R.KeyBuf = R.KeyBuf[..^1]; } else if (k == "CLR") R.KeyBuf = ""; else if (k == ".") { if (!R.KeyBuf.Contains(".")) R.KeyBuf += "."; } else if (R.KeyBuf.Length < 12) R.KeyBuf += k; }, false, 20);
            }
            B(dc, new Rect(480, 130, 100, 42), "EXIT", () => R.Ov = OvKind.None);
        }

        void MenuView(DrawingContext dc, string title, List<MenuItem> items)
        {
            Frame(dc, title);
            // Scrolls an 8-row window so the selected row is the last one visible once it is past
            // the first page. Example: 20 items with selection 10 shows rows 3 to 10. With fewer
            // than 8 items, start clamps to 0.
            int rows = 8, start = Math.Max(0, Math.Min(items.Count - rows, R.MenuSel - rows + 1));
            for (int r = 0; r < rows && start + r < items.Count; r++)
            {
                int idx = start + r; var it = items[idx];
                double y = 86 + r * 29;
                bool sel = idx == R.MenuSel;
                var rr = new Rect(24, y, 622, 27);
                dc.DrawRoundedRectangle(sel ? Br(30, 70, 150) : Br(20, 26, 40), null, rr, 3, 3);
                T(dc, it.Name, 34, y + 4, 16, White);
                T(dc, it.Get(), 520, y + 4, 16, sel ? Orange : Cyan, 1, true);
                // The row region is added before its arrow buttons, so the arrows take clicks on
                // top of it. The wheel over the row changes the value directly.
                Hot(rr, _ => R.MenuSel = idx, (d, _) => it.Change(d));
                B(dc, new Rect(400, y + 1, 26, 25), "<", () => { R.MenuSel = idx; it.Change(-1); }, size: 16);
                B(dc, new Rect(614, y + 1, 26, 25), ">", () => { R.MenuSel = idx; it.Change(1); }, size: 16);
            }
        }

        public void Draw(DrawingContext dc)
        {
            nxt.Clear();
            var s = R.S;
            dc.DrawRectangle(Black, null, new Rect(0, 0, W, H));
            // When power is off, only the black background is drawn, and the live hit list is
            // emptied so no region reacts.
            if (!s.Power) { hits = new(); return; }
            UpdateScope();
            TopRow(dc);
            SMeter(dc);
            Freq(dc);
            // The expanded layout gives the scope a taller spectrum and waterfall and leaves out
            // the audio scope.
            if (s.Expd) Scope(dc, 118, 72, 190, 120, 312);
            else { Scope(dc, 118, 34, 152, 44, 198); AudioScope(dc); }
            SoftKeys(dc);
            Overlay(dc);
            (hits, nxt) = (nxt, hits);
        }
    }
}
