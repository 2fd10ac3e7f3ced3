/*
 * Keeps the control state of an SDR receiver laid out like a transceiver front panel, turning
 * button presses, knob turns and keys into changes to a Settings object. Tick runs on a timer: it
 * expires the toast message, advances any scan, and then SyncRx copies the settings into the
 * Receiver, so changes reach the audio path on the next tick. Settings are read from a JSON file
 * under application data when the object is built, repaired if arrays are short, and written back
 * by Shutdown. Frequency changes either go through SetFreq or set Cur.Hz directly and refresh
 * lastKey and call KeepInWindow themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using System.Speech.Synthesis;
using NAudio.Wave;

namespace IC7300Sdr
{
    public sealed class Radio
    {
        /// <summary>
        /// Each entry is a half-span, shown as "±" in MultiText and the scope menu, and
        /// KeepInWindow compares it with the distance from the fixed centre.
        /// </summary>
        public static readonly int[] SpanHz = { 2500, 5000, 10000, 25000, 50000, 100000, 250000, 500000 };
        /// <summary>
        /// Tuning steps in Hz, which the Multi knob walks through in order. A dial reset cycles
        /// through them and wraps from the last back to 1 Hz.
        /// </summary>
        public static readonly int[] Steps = { 1, 10, 100, 500, 1000, 5000, 6250, 9000, 10000, 12500, 25000, 100000 };
        public static readonly string[] ModeNames = { "LSB", "USB", "CW", "CW-R", "RTTY", "RTTY-R", "AM", "FM", "WFM" };
        public static readonly int[] TimeMs = { 30, 100, 300 };
        /// <summary>
        /// MultiClick advances through this order and wraps from Mem back to Step.
        /// </summary>
        static readonly MultiT[] MultiCycle = { MultiT.Step, MultiT.Span, MultiT.Width, MultiT.Nb, MultiT.Nr, MultiT.Notch, MultiT.Rit, MultiT.Pitch, MultiT.Mem };
        /// <summary>
        /// SetFreq clamps to these bounds, and ParseFreq rejects input outside them.
        /// </summary>
        public const long MinHz = 10_000, MaxHz = 1_766_000_000;

        public Settings S;
        /// <summary>
        /// S.Cur is the active VFO index, 0 or 1, and Oth is the other one. Both read through S
        /// each time, so they follow VFO swaps at once.
        /// </summary>
        public VfoData Cur => S.V[S.Cur];
        public VfoData Oth => S.V[1 - S.Cur];
        public long ScopeCenter => S.ScopeFix ? S.FixCenter : Cur.Hz;
        /// <summary>
        /// The overlay currently shown. Press toggles each overlay kind, and MultiRotate sends its
        /// turns to menu selection while Menu or ScopeSet is open.
        /// </summary>
        public OvKind Ov = OvKind.None;
        public MultiT Multi = MultiT.Step;
        public int MenuSel;
        DateTime toastUntil;
        public bool Locked, Scanning, Recording, XfcHeld;
        public bool HoldAudio, AttAudio;
        public int ScanKind;
        public DateTime MultiUntil;                   // rotazione = rinfresca 4 s
        readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IC7300Sdr", "settings.json");
        /// <summary>
        /// Band-plan key of the last frequency set. SetFreq changes mode and step only when the key
        /// differs from this, so any path that sets Cur.Hz directly updates it.
        /// </summary>
        string lastKey = "";
        internal readonly Receiver Rx = new Receiver();

        public Radio()
        {
            // Any failure, such as a missing file or bad JSON, is swallowed and leaves S null, so
            // the next line falls back to defaults.
            try { S = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true })!; } catch { }
            S ??= new Settings();
            S.Mem ??= new MemEntry[100];
            // A memory array that is too short is replaced whole, so its stored channels are
            // dropped. Channels 1 to 99 are indexed directly, so the array needs 100 slots.
            if (S.Mem.Length < 100) S.Mem = new MemEntry[100];
            S.Pad ??= new Snap[5];
            if (S.Pad.Length < 5) S.Pad = new Snap[5];
            S.Widths ??= new Settings().Widths;
            // Widths holds three filter widths for each of nine modes, 27 entries, indexed by
            // Width.
            if (S.Widths.Length < 27) S.Widths = new Settings().Widths;
            lastKey = Plan.Key(Cur.Hz);
            BuildMenus();
            // The receiver gets its full parameter set before Start, so it starts on the saved
            // frequency and mode.
            SyncRx();
            Rx.Start();
        }

        public void Shutdown()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Fields are included because Settings is serialized with IncludeFields. Write
                // errors are ignored, so the receiver is still disposed.
                File.WriteAllText(path, JsonSerializer.Serialize(S, new JsonSerializerOptions { IncludeFields = true, WriteIndented = true }));
            }
            catch { }
            Rx.Dispose();
        }

        /// <summary>
        /// The message stays for 2.2 seconds. Tick clears it once toastUntil has passed.
        /// </summary>
        public void Say(string t) { Toast = t; toastUntil = DateTime.Now.AddSeconds(2.2); }
        public string Toast = "";

        public void SetFreq(long hz, bool plan = true)
        {
            // Out-of-range values are clamped, not rejected.
            hz = Math.Max(MinHz, Math.Min(MaxHz, hz));
            Cur.Hz = hz;
            string key = Plan.Key(hz);
            // Auto mode applies only on entering a new band-plan segment, so a mode chosen by hand
            // survives tuning within the segment. plan=false skips it, as AutoTune does.
            if (plan && S.AutoMode && key != lastKey && Plan.For(hz, out var pm, out var ps))
            { Cur.Mode = pm; Cur.Step = ps; }
            lastKey = key;
            KeepInWindow();
        }

        void KeepInWindow()
        {
            // Moves the fixed centre to the tuned frequency once the tuning point is more than 96%
            // of the half-span away from it. For example, at SpanIdx 2 that is beyond 9,600 Hz.
            if (S.ScopeFix && Math.Abs(Cur.Hz - S.FixCenter) > SpanHz[S.SpanIdx] * 0.96)
                S.FixCenter = Cur.Hz;
        }

        public void Tune(int det)
        {
            // Dial lock blocks every path that comes through Tune, including keyboard tuning.
            if (Locked || det == 0) return;
            long st = Cur.Step;
            long hz = Cur.Hz;
            // For steps of 1 kHz and up, the frequency first snaps to the nearest multiple of the
            // step. For example, 7,074,300 with a 1 kHz step becomes 7,074,000, and one detent up
            // then gives 7,075,000.
            if (st >= 1000) hz = (long)(Math.Round(hz / (double)st) * st);
            SetFreq(hz + det * st);
        }

        // ---------------- Audio mapping ----------------
        public int Width(RxMode m, int fil) => S.Widths[(int)m * 3 + (fil - 1)];

        // PBT2 è stretch: l'estremità che si sposta è dalla parte che PBT1 non tocca
        public void Passband(out float lo, out float hi)
        {
            var d = Cur;
            // Width is read as Widths[(int)mode * 3 + fil - 1], so Fil is expected to be 1 to 3.
            // For example, mode index 2 with Fil 2 reads entry 7.
            float w = Width(d.Mode, d.Fil);
            // Each PBT knob moves its edge by at most half the width, and never more than 1 kHz. A
            // 2,400 Hz filter gives half = 1,000, so PBT1 at 0.5 raises the low edge by 500 Hz.
            float half = Math.Min(w / 2f, 1000f);
            float p1 = S.Pbt1 * half, p2 = S.Pbt2 * half;
            float f, t;
            switch (d.Mode)
            {
                // SSB passes audio from 100 Hz to 100 + width. At 2,400 Hz width that is 100 to
                // 2,500 Hz.
                case RxMode.LSB: f = 100 + p1; t = 100 + w + p2; break;
                case RxMode.USB: f = 100 + p1; t = 100 + w + p2; break;
                case RxMode.CW: case RxMode.CWR:
                    // CW and RTTY centre the filter on the CW pitch and on 2,210 Hz. AM, FM and
                    // WFM are symmetric about zero.
                    f = S.CwPitch - w / 2f + p1; t = S.CwPitch + w / 2f + p2; break;
                case RxMode.RTTY: case RxMode.RTTYR:
                    f = 2210 - w / 2f + p1; t = 2210 + w / 2f + p2; break;
                default: f = -w / 2f + p1; t = w / 2f + p2; break;
            }
            // Keeps the passband at least 50 Hz wide when the two PBT edges cross.
            if (t - f < 50) t = f + 50;
            // Lower-sideband modes mirror the passband to negative frequencies. USB 100..2,500
            // becomes -2,500..-100 in LSB.
            if (d.Mode == RxMode.LSB || d.Mode == RxMode.CWR || d.Mode == RxMode.RTTY)
            { lo = -t; hi = -f; } else { lo = f; hi = t; }
        }

        static float Clamp01(float x) => x < 0 ? 0 : x > 1 ? 1 : x;

        public float SFrac()
        {
            float db = Rx.SMeterDb;
            // s0 is the S0 floor, 54 dB (9 units of 6 dB) below S9Ref. S9 sits
            // at 0.52 of the scale, and up to +60 dB fills the rest. For example, with S9Ref = -70
            // and db = -97, the result is 0.52 * 27/54 = 0.26.
            float s0 = S.S9Ref - 54f;
            // Above S9 the second branch maps +60 dB onto the remaining 0.48. For example, with
            // S9Ref = -70 and db = -40 the result is 0.52 + 0.48 * 0.5 = 0.76.
            return db <= S.S9Ref
                ? 0.52f * Math.Max(0f, (db - s0) / 54f)
                : 0.52f + 0.48f * Math.Min(1f, (db - S.S9Ref) / 60f);
        }

        public void SyncRx()
        {
            var rx = Rx;
            var d = Cur;
            rx.Power = S.Power;
            long ofs = d.Hz + (S.RitOn ? S.RitHz : 0);
            // With split on and XFC held, audio follows the other VFO exactly, and RIT does not
            // apply.
            if (XfcHeld && S.Split) ofs = Oth.Hz;
            rx.AudioHz = ofs;
            rx.Mode = d.Mode;
            rx.FixMode = S.ScopeFix;
            rx.ScopeCenterHz = ScopeCenter;
            rx.SpanIdx = S.SpanIdx;
            Passband(out rx.PbLo, out rx.PbHi);
            // The square law gives finer control at low volume. The reset value 0.45 gives 0.45² ×
            // 1.8 ≈ 0.36.
            rx.Volume = S.Af * S.Af * 1.8f;
            // The RF/SQL knob is split in two. The lower half sets RF gain from 0 to 1, and the
            // upper half keeps full gain and raises the squelch.
            rx.RfFrac = Math.Min(1f, S.RfSql * 2f);
            float x = Math.Max(0, S.RfSql - 0.5f) * 2f;
            // Below 0.02 the squelch level is -200 dB, which keeps it open. Otherwise it climbs 70
            // dB from the S0 floor: with S9Ref = -70 and RfSql = 0.75, x = 0.5 and SqlDb = -124 +
            // 35 = -89.
            rx.SqlDb = x < 0.02f ? -200f : S.S9Ref - 54f + x * 70f;
            rx.AgcMode = S.Agc;
            rx.NbOn = S.Nb; rx.NbLevel = S.NbLevel;
            rx.NrOn = S.Nr; rx.NrLevel = S.NrLevel;
            rx.NotchMode = S.NotchMode; rx.NotchHz = S.NotchHz;
            rx.PAmp = S.PAmp; rx.Att = S.Att;
            rx.AutoGain = S.AutoGain;
            rx.SdrType = S.SdrType; rx.DirectMode = S.DirectMode;
            rx.Ppm = S.Ppm; rx.DevIndex = S.DevIndex; rx.BiasT = S.BiasT;
            rx.AudioDevice = S.AudioDev;
            rx.S9Ref = S.S9Ref;
        }

        public void Tick()
        {
            // Order matters: the scan step may retune before SyncRx, so the receiver picks up the
            // new frequency in the same tick.
            if (Toast != "" && DateTime.Now > toastUntil) Toast = "";
            if (Scanning) ScanStep();
            SyncRx();
        }

        // ---------------- Bands & stacks ----------------
        public void SaveStack()
        {
            // Each band keeps up to three snapshots, newest first. A snapshot with the same
            // frequency is removed first, so duplicates never build up.
            var b = Plan.BandOf(Cur.Hz);
            if (!S.Stacks.TryGetValue(b.Name, out var st)) S.Stacks[b.Name] = st = new List<Snap>();
            st.RemoveAll(x => x.Hz == Cur.Hz);
            st.Insert(0, new Snap { Hz = Cur.Hz, Mode = Cur.Mode, Fil = Cur.Fil });
            while (st.Count > 3) st.RemoveAt(3);
        }

        public void GoBand(BandDef b)
        {
            var cur = Plan.BandOf(Cur.Hz);
            S.Stacks.TryGetValue(b.Name, out var st);
            Snap? restore = null;
            // Pressing the band already in use cycles its stack. After the current spot is saved,
            // [A,B,C] restores B and turns into [B,C,A], and the next press restores C. The band
            // named GENE skips this.
            if (ReferenceEquals(cur, b) && b.Name != "GENE")
            {
                SaveStack();
                S.Stacks.TryGetValue(b.Name, out st);
                restore = st!.Count > 1 ? st[1] : null;
                if (st.Count > 1) { var s0 = st[0]; st.RemoveAt(0); st.Add(s0); }
            }
            else
            {
                // SaveStack files the current spot under the band being left, not under the target
                // band.
                SaveStack();
                S.Stacks.TryGetValue(b.Name, out st);
                restore = null;
            }
            // A different band restores its most recent snapshot. For the same band with one
            // snapshot or none, restore stays null and the band default is used.
            if (restore == null && S.Stacks.TryGetValue(b.Name, out st) && st.Count > 0 && !ReferenceEquals(cur, b))
                restore = st[0];
            // A snapshot outside the band limits is ignored in favour of the band's default
            // frequency and mode. Either way the step resets to the band's step.
            if (restore != null && restore.Hz >= b.Lo && restore.Hz <= b.Hi)
            { Cur.Hz = restore.Hz; Cur.Mode = restore.Mode; Cur.Fil = restore.Fil; Cur.Step = b.Step; lastKey = Plan.Key(restore.Hz); }
            else { Cur.Hz = b.Def; Cur.Mode = b.Mode; Cur.Step = b.Step; lastKey = Plan.Key(b.Def); }
            KeepInWindow();
            Say("BAND " + b.Name);
        }

        public void BandStep(int d)
        {
            var cur = Plan.BandOf(Cur.Hz);
            int i = Array.IndexOf(Plan.Bands, cur);
            int n = Plan.Bands.Length - 1;
            // Wraps modulo Bands.Length - 1, so stepping moves among all entries except the last.
            // For example, with 12 bands and i = 0, d = -1 gives 10.
            i = ((i + d) % n + n) % n;
            GoBand(Plan.Bands[i]);
        }

        // ---------------- Buttons ----------------
        public void Press(Btn b)
        {
            switch (b)
            {
                case Btn.Power: S.Power = !S.Power; break;
                case Btn.Transmit: Say("RICEVITORE SDR: TX NON DISPONIBILE"); break;
                case Btn.Tuner: S.AutoMode = !S.AutoMode; Say("AUTO MODE " + (S.AutoMode ? "ON" : "OFF")); break;
                case Btn.Vox: S.AutoGain = !S.AutoGain; Say("AUTO GAIN " + (S.AutoGain ? "ON" : "OFF")); break;
                // The preamp cycles OFF, 1, 2, OFF.
                case Btn.PAmp: S.PAmp = (S.PAmp + 1) % 3; Say(S.PAmp == 0 ? "P.AMP OFF" : "P.AMP" + S.PAmp); break;
                case Btn.Notch:
                    // The notch cycles OFF, AUTO, MANUAL. Manual notch hands the Multi knob to the
                    // notch frequency.
                    S.NotchMode = (S.NotchMode + 1) % 3;
                    Say(new[] { "NOTCH OFF", "AUTO NOTCH", "MANUAL NOTCH" }[S.NotchMode]);
                    if (S.NotchMode == 2) SetMulti(MultiT.Notch);
                    break;
                case Btn.Nb: S.Nb = !S.Nb; Say("NB " + (S.Nb ? "ON" : "OFF")); break;
                case Btn.Nr: S.Nr = !S.Nr; Say("NR " + (S.Nr ? "ON" : "OFF")); break;
                case Btn.Clr: S.Pbt1 = 0; S.Pbt2 = 0; Say("TWIN PBT CLEAR"); break;
                case Btn.Rit: S.RitOn = !S.RitOn; if (S.RitOn) SetMulti(MultiT.Rit); break;
                case Btn.Dtx: ToggleRec(); break;
                case Btn.Clear: S.RitHz = 0; Say("RIT CLEAR"); break;
                case Btn.Split: S.Split = !S.Split; Say("SPLIT " + (S.Split ? "ON" : "OFF")); break;
                // Refreshing lastKey stops the next SetFreq on the other VFO from treating the
                // swap as a band-plan change.
                case Btn.AB: S.Cur = 1 - S.Cur; lastKey = Plan.Key(Cur.Hz); KeepInWindow(); Say("VFO " + (S.Cur == 0 ? "A" : "B")); break;
                // Entering memory mode loads the selected channel at once. A blank channel only
                // shows a message and leaves the VFO unchanged.
                case Btn.VM: S.MemMode = !S.MemMode; if (S.MemMode) { SetMulti(MultiT.Mem); LoadMem(S.MemCh); } else Say("VFO MODE"); break;
                case Btn.Down: BandStep(-1); break;
                case Btn.Up: BandStep(+1); break;
                case Btn.Mpad: RecallPad(); break;
                case Btn.Xfc: Say(S.Split ? "XFC: ASCOLTO VFO TX (TIENI PREMUTO)" : "XFC (ATTIVA SPLIT)"); break;
                case Btn.AutoTune: AutoTune(); break;
                case Btn.Menu: Ov = Ov == OvKind.Menu ? OvKind.None : OvKind.Menu; MenuSel = 0; break;
                case Btn.Function: Ov = Ov == OvKind.Function ? OvKind.None : OvKind.Function; break;
                case Btn.MScope: Ov = Ov == OvKind.ScopeSet ? OvKind.None : OvKind.ScopeSet; MenuSel = 0; break;
                case Btn.Quick: Ov = Ov == OvKind.Quick ? OvKind.None : OvKind.Quick; break;
                case Btn.Exit:
                    if (Scanning) { Scanning = false; Say("SCAN STOP"); }
                    else { Ov = OvKind.None; KeyBuf = ""; }
                    break;
                case Btn.Speech: Speak(); break;
            }
        }

        public void Long(Btn b)
        {
            switch (b)
            {
                case Btn.PAmp: S.Att = !S.Att; Say("ATT " + (S.Att ? "ON (-20dB)" : "OFF")); break;
                // A long press forces manual notch if the notch is off, then opens its adjustment.
                case Btn.Notch: if (S.NotchMode == 0) S.NotchMode = 2; SetMulti(MultiT.Notch); break;
                case Btn.Nb: SetMulti(MultiT.Nb); break;
                case Btn.Nr: SetMulti(MultiT.Nr); break;
                // A fresh VfoData is built, so later changes to one VFO do not carry over to the
                // other.
                case Btn.AB: S.V[1 - S.Cur] = new VfoData { Hz = Cur.Hz, Mode = Cur.Mode, Fil = Cur.Fil, Step = Cur.Step }; Say("A=B"); break;
                case Btn.VM: WriteMem(); break;
                case Btn.Mpad: PushPad(); break;
                case Btn.Speech: Locked = !Locked; Say(Locked ? "DIAL LOCK ON" : "DIAL LOCK OFF"); break;
                case Btn.Rit: S.RitHz = 0; Say("RIT CLEAR"); break;
                // Up or Down held starts a band scan. Scanning is cleared first, then StartScan
                // resets all scan state.
                case Btn.Down: case Btn.Up: Scanning = false; StartScan(0); break;
                // Buttons with no long action act as a normal press.
                default: Press(b); break;
            }
        }

        // ---------------- Multi ----------------
        public void SetMulti(MultiT t) { Multi = t; MultiUntil = DateTime.Now.AddSeconds(4); }
        public void MultiClick()
        {
            // If Multi is not in the cycle, IndexOf gives -1 and the next function is Step.
            int i = Array.IndexOf(MultiCycle, Multi);
            SetMulti(MultiCycle[(i + 1) % MultiCycle.Length]);
        }
        public string MultiText()
        {
            return Multi switch
            {
                MultiT.Step => "TS " + (Cur.Step >= 1000 ? (Cur.Step / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + "k" : Cur.Step + "Hz"),
                MultiT.Span => "SPAN ±" + (SpanHz[S.SpanIdx] / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k",
                MultiT.Width => "WIDTH " + Width(Cur.Mode, Cur.Fil) + "Hz",
                MultiT.Nb => "NB LEVEL " + S.NbLevel,
                MultiT.Nr => "NR LEVEL " + S.NrLevel,
                MultiT.Notch => "NOTCH " + S.NotchHz + "Hz",
                MultiT.Rit => "RIT " + (S.RitHz >= 0 ? "+" : "") + S.RitHz + "Hz",
                MultiT.Pitch => "CW PITCH " + S.CwPitch + "Hz",
                _ => "M-CH " + S.MemCh
            };
        }

        public void Rotate(Knob k, double d)
        {
            switch (k)
            {
                // AF and RF/SQL move 2% per detent. PBT moves 4%, so 25 detents take it from
                // centre to either end.
                case Knob.Af: S.Af = Clamp01(S.Af + (float)d * 0.02f); break;
                case Knob.RfSql: S.RfSql = Clamp01(S.RfSql + (float)d * 0.02f); break;
                case Knob.Pbt1: S.Pbt1 = Math.Max(-1, Math.Min(1, S.Pbt1 + (float)d * 0.04f)); break;
                case Knob.Pbt2: S.Pbt2 = Math.Max(-1, Math.Min(1, S.Pbt2 + (float)d * 0.04f)); break;
                case Knob.Dial: Tune((int)Math.Round(d)); break;
                case Knob.Multi: MultiRotate((int)Math.Round(d)); break;
            }
        }

        public void ResetKnob(Knob k)
        {
            if (k == Knob.RfSql) S.RfSql = 0.5f;
            else if (k == Knob.Pbt1) S.Pbt1 = 0;
            else if (k == Knob.Pbt2) S.Pbt2 = 0;
            else if (k == Knob.Af) S.Af = S.Af > 0 ? 0 : 0.45f;
            else if (k == Knob.Multi) MultiClick();
            else if (k == Knob.Dial)
            { int i = Array.IndexOf(Steps, Cur.Step); Cur.Step = Steps[(i + 1) % Steps.Length]; SetMulti(MultiT.Step); }
        }

        public void MultiRotate(int d)
        {
            if (d == 0) return;
            // While the setup or scope menu is open, the knob moves the selection, clamped to the
            // list, and does not change the current Multi function.
            if (Ov == OvKind.Menu || Ov == OvKind.ScopeSet)
            {
                var items = CurMenu();
                MenuSel = Math.Max(0, Math.Min(items.Count - 1, MenuSel + d));
                return;
            }
            // Each turn extends the 4 s display window, as SetMulti does.
            MultiUntil = DateTime.Now.AddSeconds(4);
            switch (Multi)
            {
                case MultiT.Step:
                    // A step not in the table is treated as 10 Hz before moving.
                    int i = Array.IndexOf(Steps, Cur.Step); if (i < 0) i = 1;
                    Cur.Step = Steps[Math.Max(0, Math.Min(Steps.Length - 1, i + d))];
                    break;
                case MultiT.Span:
                    S.SpanIdx = Math.Max(0, Math.Min(SpanHz.Length - 1, S.SpanIdx + d));
                    KeepInWindow();
                    break;
                case MultiT.Width: AdjustWidth(d); break;
                case MultiT.Nb: S.NbLevel = Math.Max(1, Math.Min(10, S.NbLevel + d)); break;
                case MultiT.Nr: S.NrLevel = Math.Max(1, Math.Min(15, S.NrLevel + d)); break;
                // The notch moves 20 Hz per detent within 100 to 3,000 Hz. RIT moves 10 Hz per
                // detent within ±9,999 Hz.
                case MultiT.Notch: S.NotchHz = Math.Max(100, Math.Min(3000, S.NotchHz + d * 20)); break;
                case MultiT.Rit: S.RitHz = Math.Max(-9999, Math.Min(9999, S.RitHz + d * 10)); break;
                case MultiT.Pitch: S.CwPitch = Math.Max(300, Math.Min(900, S.CwPitch + d * 10)); break;
                case MultiT.Mem:
                    // Channel 0 is never selected, so channels run from 1 to 99.
                    S.MemCh = Math.Max(1, Math.Min(99, S.MemCh + d));
                    if (S.MemMode) LoadMem(S.MemCh);
                    break;
            }
        }

        public void AdjustWidth(int d)
        {
            var m = Cur.Mode;
            // WFM width is fixed. AM moves 500 Hz per detent up to 20 kHz, FM 1 kHz up to 20 kHz,
            // and the other modes 50 Hz up to 4 kHz. All have a floor of 50 Hz.
            if (m == RxMode.WFM) return;
            int step = m == RxMode.AM ? 500 : m == RxMode.FM ? 1000 : 50;
            int idx = (int)m * 3 + (Cur.Fil - 1);
            S.Widths[idx] = Math.Max(50, Math.Min(m == RxMode.AM || m == RxMode.FM ? 20000 : 4000, S.Widths[idx] + d * step));
        }

        void LoadMem(int ch)
        {
            var m = S.Mem[ch];
            // A stored frequency of 0 counts as an empty channel, the same as null.
            if (m == null || m.Hz == 0) { Say("M-CH " + ch + " BLANK"); return; }
            // Step is not stored in a memory, so the current step stays.
            Cur.Hz = m.Hz; Cur.Mode = m.Mode; Cur.Fil = m.Fil; lastKey = Plan.Key(m.Hz);
            KeepInWindow();
        }
        void WriteMem()
        {
            S.Mem[S.MemCh] = new MemEntry { Hz = Cur.Hz, Mode = Cur.Mode, Fil = Cur.Fil };
            Say("MEMORY WRITE CH " + S.MemCh);
        }
        void PushPad()
        {
            // The five-slot pad is a newest-first list. Older entries shift down, and the one in
            // slot 4 is dropped.
            for (int i = 4; i > 0; i--) S.Pad[i] = S.Pad[i - 1];
            S.Pad[0] = new Snap { Hz = Cur.Hz, Mode = Cur.Mode, Fil = Cur.Fil };
            Say("MPAD SAVED");
        }
        /// <summary>
        /// Round-robin cursor for RecallPad. It is not saved with settings.
        /// </summary>
        int padIdx;
        void RecallPad()
        {
            // Walks at most five slots from the cursor and skips empty ones. The number shown is
            // the 1-based slot that was recalled.
            for (int tries = 0; tries < 5; tries++)
            {
                var p = S.Pad[padIdx % 5]; padIdx++;
                if (p != null)
                {
                    Cur.Hz = p.Hz; Cur.Mode = p.Mode; Cur.Fil = p.Fil; lastKey = Plan.Key(p.Hz);
                    KeepInWindow();
                    Say("MPAD " + ((padIdx - 1) % 5 + 1));
                    return;
                }
            }
            Say("MPAD VUOTO (TIENI PREMUTO PER SALVARE)");
        }

        // ---------------- Auto tune: cerca la portante nello span visibile ----------------
        public void AutoTune()
        {
            var f = Rx.Scope;
            if (f == null) { Say("NO SIGNAL"); return; }
            // The search window is ±15% of the span, held between 1.5 and 15 kHz. A 10 kHz span
            // gives 1,500 Hz and a 50 kHz span gives 7,500 Hz. WFM searches ±100 kHz.
            double half = Math.Max(1500, Math.Min(SpanHz[S.SpanIdx] * 0.15, 15000));
            if (Cur.Mode == RxMode.WFM) half = 100_000;
            int n = f.Db.Length;
            double bw = f.Fs / n;
            // Bins are placed relative to the scope centre at bin n/2, each Fs/n Hz wide. These
            // two lines turn the window edges into bin indices.
            int b0 = (int)(n / 2 + (Cur.Hz - half - f.Center) / bw);
            int b1 = (int)(n / 2 + (Cur.Hz + half - f.Center) / bw);
            // The window is kept two bins clear of each end of the spectrum.
            b0 = Math.Max(2, b0); b1 = Math.Min(n - 3, b1);
            if (b1 <= b0) { Say("NO SIGNAL"); return; }
            int idx = b0; float best = -999f, sum = 0;
            for (int i = b0; i <= b1; i++) { if (f.Db[i] > best) { best = f.Db[i]; idx = i; } sum += f.Db[i]; }
            float mean = sum / (b1 - b0 + 1);
            // A carrier counts only if the strongest bin is at least 6 dB above the mean of the
            // window.
            if (best - mean < 6) { Say("NO SIGNAL"); return; }
            long hz = f.Center + (long)((idx - n / 2) * bw);
            switch (Cur.Mode)
            {
                // Offsets the dial so the carrier falls at the CW pitch, or at 1,500 Hz for SSB,
                // inside the audio passband. The sign follows the sideband.
                case RxMode.CW: case RxMode.RTTYR: hz -= S.CwPitch; break;
                case RxMode.CWR: case RxMode.RTTY: hz += S.CwPitch; break;
                case RxMode.USB: hz -= 1500; break;
                case RxMode.LSB: hz += 1500; break;
            }
            // Rounds to the nearest 10 Hz, so 7,074,996 becomes 7,075,000. Passing plan=false
            // keeps the current mode.
            SetFreq((hz + 5) / 10 * 10, false);
            Say("AUTO TUNE " + FmtFreq(Cur.Hz, false));
        }

        // ---------------- Scan ----------------
        public void StartScan(int kind)
        {
            ScanKind = kind; Scanning = true;
            scanNext = DateTime.Now; scanHold = DateTime.MinValue;
            scanMem = S.MemCh;
            var b = Plan.BandOf(Cur.Hz);
            // Inside the GENE band the scan covers 1 MHz upward from the current frequency.
            if (b.Name == "GENE") { scanLo = Cur.Hz; scanHi = Cur.Hz + 1_000_000; }
            else { scanLo = b.Lo; scanHi = b.Hi; }
            Say(kind == 0 ? "BAND SCAN " + b.Name : "MEMORY SCAN");
        }
        DateTime scanNext, scanHold;
        long scanLo, scanHi;
        int scanMem;
        void ScanStep()
        {
            var now = DateTime.Now;
            // A signal holds the scan for 2.5 s. With the squelch set, RfSql above 0.52, the
            // threshold is the receiver's squelch level. Otherwise it is 14 dB above the S0 floor.
            if (Rx.SqlOpen && Rx.SMeterDb > (S.RfSql > 0.52f ? Rx.SqlDb : S.S9Ref - 54f + 14))
                scanHold = now.AddSeconds(2.5);
            if (now < scanHold || now < scanNext) return;
            // Steps at most every 130 ms.
            scanNext = now.AddMilliseconds(130);
            if (ScanKind == 0)
            {
                // SSB and CW scan in 1 kHz steps, other modes use the current step. Cur.Hz is set
                // directly, so auto mode and clamping are skipped and the scan wraps to scanLo
                // past scanHi.
                long st = Cur.Mode == RxMode.USB || Cur.Mode == RxMode.LSB || Cur.Mode == RxMode.CW || Cur.Mode == RxMode.CWR ? 1000 : Cur.Step;
                long h = Cur.Hz + st;
                if (h > scanHi) h = scanLo;
                Cur.Hz = h; KeepInWindow();
            }
            else
            {
                for (int i = 0; i < 99; i++)
                {
                    // Cycles channels 1 to 99, so 99 wraps to 1. The loop tries every channel once
                    // and leaves the memory alone if all are blank.
                    scanMem = scanMem % 99 + 1;
                    var m = S.Mem[scanMem];
                    if (m != null && m.Hz != 0) { S.MemCh = scanMem; LoadMem(scanMem); return; }
                }
            }
        }

        // ---------------- REC ----------------
        public void ToggleRec()
        {
            if (!Recording)
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IC7300Sdr");
                    Directory.CreateDirectory(dir);
                    // The file name carries a timestamp and the frequency in kHz. The receiver
                    // gets the path, and stopping only sets Rx.RecStop.
                    string fn = Path.Combine(dir, "REC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + (Cur.Hz / 1000) + "kHz.wav");
                    Rx.RecPath = fn; Recording = true;
                    Say("REC " + Path.GetFileName(fn));
                }
                catch { Say("REC ERRORE"); }
            }
            else { Rx.RecStop = true; Recording = false; Say("REC STOP"); }
        }

        // ---------------- Speech ----------------
        SpeechSynthesizer? synth;
        void Speak()
        {
            try
            {
                if (synth == null)
                {
                    synth = new SpeechSynthesizer();
                    // Falls back to the default voice if no voice for that culture is installed.
                    try { synth.SelectVoiceByHints(VoiceGender.NotSet, VoiceAge.NotSet, 0, new CultureInfo("it-IT")); } catch { }
                }
                double mhz = Cur.Hz / 1e6;
                // Converts the meter fraction to S units, with S9 at 0.52. For example, 0.40 gives
                // 6.9, which rounds to S7. Readings above S9 are spoken as S9.
                int s = (int)Math.Round(SFrac() / 0.52f * 9);
                if (s > 9) s = 9;
                synth.SpeakAsync("Frequenza " + mhz.ToString("0.000", new CultureInfo("it-IT")) +
                    " megahertz, modo " + ModeNames[(int)Cur.Mode].Replace("-", " ") + ", S " + s);
            }
            catch { Say("SPEECH NON DISPONIBILE"); }
        }

        // ---------------- Keyboard ----------------
        public static string FmtFreq(long hz, bool fine)
        {
            long a = hz / 1_000_000, b = hz / 1000 % 1000, c = hz % 1000;
            // The last group is 10 Hz resolution unless fine is set. 7,074,350 gives "7.074.35",
            // or "7.074.350" when fine is set.
            return a + "." + b.ToString("D3") + "." + (fine ? c.ToString("D3") : (c / 10).ToString("D2"));
        }
        public static bool ParseFreq(string s, out long hz)
        {
            hz = 0;
            if (s.Length == 0) return false;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            // Input with a decimal point is read as MHz. Without one, values under 100,000 are kHz
            // and larger ones are Hz. So "14.074" and "14074" both give 14,074,000, while "144000"
            // gives 144 kHz.
            if (s.Contains('.')) hz = (long)Math.Round(v * 1e6);
            else hz = v < 100_000 ? (long)(v * 1000) : (long)v;
            return hz >= MinHz && hz <= MaxHz;
        }

        public string KeyBuf = "";
        public void KeypadEnter()
        {
            if (ParseFreq(KeyBuf, out long hz)) { SetFreq(hz); S.MemMode = false; Ov = OvKind.None; KeyBuf = ""; }
            else Say("FREQUENZA NON VALIDA");
        }

        public bool OnKey(Key k, ModifierKeys m)
        {
            // Shift makes arrow-key tuning ten steps per press.
            int coarse = (m & ModifierKeys.Shift) != 0 ? 10 : 1;
            if (Ov == OvKind.Keypad)
            {
                if (k >= Key.D0 && k <= Key.D9) { KeyBuf += (char)('0' + (k - Key.D0)); return true; }
                if (k >= Key.NumPad0 && k <= Key.NumPad9) { KeyBuf += (char)('0' + (k - Key.NumPad0)); return true; }
                // Period, decimal and comma all enter one decimal point. Further presses are
                // accepted but ignored.
                if (k == Key.OemPeriod || k == Key.Decimal || k == Key.OemComma) { if (!KeyBuf.Contains('.')) KeyBuf += "."; return true; }
                if (k == Key.Back) { if (KeyBuf.Length > 0) KeyBuf = KeyBuf[..^1]; return true; }
                if (k == Key.Enter) { KeypadEnter(); return true; }
            }
            else if (k >= Key.D0 && k <= Key.D9 || k >= Key.NumPad0 && k <= Key.NumPad9)
            {
                // Typing a digit outside the keypad opens it and calls OnKey again, so the first
                // digit is not lost.
                Ov = OvKind.Keypad; KeyBuf = ""; return OnKey(k, m);
            }
            // Keys the keypad does not handle, such as the arrows, still tune while it is open.
            switch (k)
            {
                case Key.Left: Tune(-coarse); return true;
                case Key.Right: Tune(+coarse); return true;
                case Key.PageDown: Tune(-100); return true;
                case Key.PageUp: Tune(+100); return true;
                case Key.Up: BandStep(+1); return true;
                case Key.Down: BandStep(-1); return true;
                case Key.Escape: Press(Btn.Exit); return true;
                case Key.F: Ov = OvKind.Keypad; KeyBuf = ""; return true;
                // Cycles through the nine modes without touching the band plan or step.
                case Key.M: Cur.Mode = (RxMode)(((int)Cur.Mode + 1) % 9); return true;
                case Key.Space: S.Af = S.Af > 0 ? 0 : 0.45f; return true;
                case Key.A: Press(Btn.AutoTune); return true;
            }
            return false;
        }

        public List<MenuItem> CurMenu() => Ov == OvKind.ScopeSet ? ScopeList : MenuList;
        public List<MenuItem> MenuList = new(), ScopeList = new();

        /// <summary>
        /// Wrap returns a value from 0 to n - 1 for negative input too. Wrap(-1, 3) is 2.
        /// </summary>
        static int Wrap(int v, int n) => (v % n + n) % n;
        /// <summary>
        /// Each menu item pairs a display getter with a change action that takes the signed number
        /// of detents.
        /// </summary>
        void Add(List<MenuItem> l, string n, Func<string> g, Action<int> c) => l.Add(new MenuItem { Name = n, Get = g, Change = c });

        void BuildMenus()
        {
            var setup = MenuList;
            Add(setup, "SDR TYPE", () => new[] { "AUTO", "V3 (DIRECT)", "V4 (UPCONV)" }[S.SdrType],
                d => { S.SdrType = Wrap(S.SdrType + d, 3); Rx.ForceRetune(); });
            Add(setup, "DIRECT SAMPLING", () => new[] { "AUTO", "OFF", "I-BRANCH", "Q-BRANCH" }[S.DirectMode],
                d => { S.DirectMode = Wrap(S.DirectMode + d, 4); Rx.ForceRetune(); });
            Add(setup, "FREQ CORRECTION PPM", () => S.Ppm.ToString(), d => S.Ppm = Math.Max(-300, Math.Min(300, S.Ppm + d)));
            Add(setup, "BIAS-T", () => S.BiasT ? "ON" : "OFF", d => S.BiasT = !S.BiasT);
            Add(setup, "SDR DEVICE #", () => S.DevIndex.ToString(), d => S.DevIndex = Math.Max(0, Math.Min(7, S.DevIndex + d)));
            Add(setup, "AUTO GAIN (ANTI-OVF)", () => S.AutoGain ? "ON" : "OFF", d => S.AutoGain = !S.AutoGain);
            Add(setup, "AUTO MODE/STEP", () => S.AutoMode ? "ON" : "OFF", d => S.AutoMode = !S.AutoMode);
            Add(setup, "AGC", () => new[] { "OFF", "FAST", "MID", "SLOW" }[S.Agc], d => S.Agc = Wrap(S.Agc + d, 4));
            Add(setup, "CW PITCH", () => S.CwPitch + " Hz", d => S.CwPitch = Math.Max(300, Math.Min(900, S.CwPitch + d * 10)));
            Add(setup, "S9 REFERENCE (dBFS)", () => S.S9Ref.ToString("0"), d => S.S9Ref = Math.Max(-95, Math.Min(-20, S.S9Ref + d)));
            Add(setup, "AUDIO OUTPUT", () => AudioName(S.AudioDev),
                d => { int n = WaveOut.DeviceCount; S.AudioDev = Math.Max(-1, Math.Min(n - 1, S.AudioDev + d)); });
            Add(setup, "CLOCK 24H", () => S.Clock24 ? "24H" : "12H", d => S.Clock24 = !S.Clock24);

            var sc = ScopeList;
            Add(sc, "SCOPE SPAN", () => "±" + (SpanHz[S.SpanIdx] / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " kHz",
                d => { S.SpanIdx = Math.Max(0, Math.Min(SpanHz.Length - 1, S.SpanIdx + d)); KeepInWindow(); });
            // Switching to FIX pins the scope centre at the current frequency.
            Add(sc, "SCOPE MODE", () => S.ScopeFix ? "FIX" : "CENTER", d => { S.ScopeFix = !S.ScopeFix; if (S.ScopeFix) S.FixCenter = Cur.Hz; });
            Add(sc, "AUTO REF LEVEL", () => S.AutoRef ? "ON" : "OFF", d => S.AutoRef = !S.AutoRef);
            Add(sc, "REF LEVEL (dB)", () => S.Ref.ToString(), d => S.Ref = Math.Max(-30, Math.Min(30, S.Ref + d * 2)));
            Add(sc, "WATERFALL PALETTE", () => new[] { "BLUE", "FIRE", "GRAY" }[S.Palette], d => S.Palette = Wrap(S.Palette + d, 3));
            Add(sc, "EXPAND SCOPE", () => S.Expd ? "ON" : "OFF", d => S.Expd = !S.Expd);
        }

        static string AudioName(int i)
        {
            if (i < 0) return "DEFAULT";
            // A device whose details cannot be read is shown by number.
            try { return WaveOut.GetCapabilities(i).ProductName; } catch { return "#" + i; }
        }
    }
}
