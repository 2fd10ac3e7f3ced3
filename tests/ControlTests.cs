/*
 * Exercises the radio's front-panel logic through Radio alone, with no device attached. Each test
 * gets a fresh Radio from Air.Start, and Dispose stops it with Air.Stop. The tests press buttons,
 * turn knobs and call Tick, then check the frequency, mode, step, toast text and saved settings.
 * Most expected numbers start from the defaults the tests rely on: VFO A at 7073000 LSB with a 10
 * Hz step, and VFO B at 14074000 USB. The "radio" collection keeps these tests from running in
 * parallel with other tests in that collection, which may share Air's state.
 */
using IC7300Sdr;
using Xunit;

/// <summary>The radio's controls, used through Radio as RadioPanel and Lcd use them, with no device.</summary>
[Collection("radio")]
public sealed class ControlTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own started radio, so no test sees another test's tuning.
    /// </summary>
    readonly Radio r = Air.Start();

    public void Dispose() => Air.Stop();

    /// <summary>
    /// Single throws if the plan has no band with that name or has more than one.
    /// </summary>
    static BandDef Band(string name) => Plan.Bands.Single(b => b.Name == name);

    [Fact]
    public void DialTunesByTheStep()
    {
        // Three dial clicks at the default 10 Hz step add 30 Hz to 7073000.
        r.Rotate(Knob.Dial, 3);
        Assert.Equal(7073030, r.Cur.Hz);
    }

    [Fact]
    public void TuningRules()
    {
        r.SetFreq(7073030);
        for (int i = 0; i < 3; i++) r.ResetKnob(Knob.Dial);   // 10 → 100 → 500 → 1000 Hz
        Assert.Equal(1000, r.Cur.Step);
        Assert.Equal(MultiT.Step, r.Multi);
        // With a 1000 Hz step, 7073030 is first rounded down to 7073000, and one click then gives
        // 7074000.
        r.Rotate(Knob.Dial, 1);                               // snaps to 7073000 first
        Assert.Equal(7074000, r.Cur.Hz);

        // A long press on Speech toggles the dial lock: while it is on, turning the dial leaves
        // the frequency alone and shows the toast, and a second long press releases it.
        r.Long(Btn.Speech);
        r.Rotate(Knob.Dial, 5);
        Assert.Equal(7074000, r.Cur.Hz);
        Assert.Equal("DIAL LOCK ON", r.Toast);
        r.Long(Btn.Speech);
        Assert.False(r.Locked);

        // SetFreq clamps below MinHz, and a dial click at MaxHz stays at MaxHz rather than passing
        // it.
        r.SetFreq(1);
        Assert.Equal(Radio.MinHz, r.Cur.Hz);
        r.SetFreq(Radio.MaxHz);
        r.Rotate(Knob.Dial, 1);
        Assert.Equal(Radio.MaxHz, r.Cur.Hz);

        // Pressing the dial knob on the last step in Radio.Steps wraps the step around to 1 Hz.
        r.Cur.Step = Radio.Steps[^1];
        r.ResetKnob(Knob.Dial);
        Assert.Equal(1, r.Cur.Step);
        r.MultiRotate(1);                                     // MULTI on TS
        Assert.Equal(10, r.Cur.Step);
        // MultiRotate moves through the step list and stops at either end instead of wrapping: -5
        // from 10 Hz stops at 1 Hz, and +50 stops at the last step.
        r.MultiRotate(-5);
        Assert.Equal(1, r.Cur.Step);
        r.MultiRotate(50);
        Assert.Equal(Radio.Steps[^1], r.Cur.Step);
        r.Cur.Step = 7;                                       // not listed: taken as 10 Hz
        r.MultiRotate(1);
        Assert.Equal(100, r.Cur.Step);
    }

    [Fact]
    public void KeypadEntersFrequencies()
    {
        // All three inputs mean 7074000: a dotted value read as MHz, a short whole number read as
        // kHz, and a long one read as Hz. A good entry tunes the radio, closes the keypad overlay
        // and clears the buffer.
        foreach (var typed in new[] { "7.074", "7074", "7074000" })
        {
            r.SetFreq(14000000);
            r.Ov = OvKind.Keypad; r.KeyBuf = typed;
            r.KeypadEnter();
            Assert.Equal(7074000, r.Cur.Hz);
            Assert.Equal(OvKind.None, r.Ov);
            Assert.Equal("", r.KeyBuf);
        }
        // An empty entry, a frequency below range and one above range are all rejected with the
        // toast. The overlay stays open and the frequency is unchanged.
        foreach (var typed in new[] { "", "5", "2000.0" })
        {
            r.Ov = OvKind.Keypad; r.KeyBuf = typed; r.Toast = "";
            r.KeypadEnter();
            Assert.Equal("FREQUENZA NON VALIDA", r.Toast);
            Assert.Equal(OvKind.Keypad, r.Ov);
            Assert.Equal(7074000, r.Cur.Hz);
        }
    }

    [Fact]
    public void BandKeysAndBandStack()
    {
        // Band up from 7010000 goes to the 10 band at 10120000 USB, and band down brings back the
        // 7 MHz frequency that was left.
        r.SetFreq(7010000);
        r.Press(Btn.Up);
        Assert.Equal((10120000L, RxMode.USB, "BAND 10"), (r.Cur.Hz, r.Cur.Mode, r.Toast));
        r.Press(Btn.Down);
        Assert.Equal(7010000, r.Cur.Hz);

        r.SetFreq(7020000);
        // Choosing the band you are already on steps through that band's stored frequencies, so
        // 7020000 and 7010000 take turns.
        r.GoBand(Band("7"));                                  // re-selecting cycles the stack
        Assert.Equal(7010000, r.Cur.Hz);
        r.GoBand(Band("7"));
        Assert.Equal(7020000, r.Cur.Hz);
        foreach (long hz in new[] { 7030000L, 7040000 }) { r.SetFreq(hz); r.GoBand(Band("7")); }
        // Four frequencies were stored on band 7 here, but the stack still ends with three
        // entries.
        Assert.Equal(3, r.S.Stacks["7"].Count);

        r.SetFreq(12000000);
        // From 12 MHz, GENE goes to its Def frequency. After a trip to band 7 it returns 10000000,
        // not the 12 MHz tuned before.
        r.GoBand(Band("GENE"));                               // GENE never cycles
        Assert.Equal(Band("GENE").Def, r.Cur.Hz);
        r.GoBand(Band("7"));
        r.GoBand(Band("GENE"));
        Assert.Equal(10000000, r.Cur.Hz);

        r.GoBand(Band("PMR"));
        // PMR is the last band. Band up wraps around to 1.8 and band down comes back to PMR, so
        // the band keys never land on GENE.
        r.Press(Btn.Up);                                      // wraps past GENE
        Assert.Equal("1.8", Plan.BandOf(r.Cur.Hz).Name);
        r.Press(Btn.Down);
        Assert.Equal("PMR", Plan.BandOf(r.Cur.Hz).Name);
    }

    [Fact]
    public void AutoModeSetsThePlanOnANewSegment()
    {
        r.SetFreq(14074000);
        // Tuning into a new plan segment sets the mode and step from the plan. A mode chosen by
        // hand (CW) is kept when tuning within the same segment.
        Assert.Equal((RxMode.USB, 10), (r.Cur.Mode, r.Cur.Step));
        r.Cur.Mode = RxMode.CW;
        r.SetFreq(14080000);
        Assert.Equal(RxMode.CW, r.Cur.Mode);
        r.SetFreq(9750000);
        Assert.Equal((RxMode.AM, 5000), (r.Cur.Mode, r.Cur.Step));
        r.SetFreq(60000000);
        Assert.Equal((RxMode.FM, 12500), (r.Cur.Mode, r.Cur.Step));
        // The Tuner button turns auto mode off, after which a new segment leaves the mode alone.
        r.Press(Btn.Tuner);
        Assert.Equal("AUTO MODE OFF", r.Toast);
        r.SetFreq(100000000);
        Assert.Equal(RxMode.FM, r.Cur.Mode);
    }

    [Fact]
    public void PlanEdges()
    {
        // Band edges are inclusive, so 7200000 is still band 7 and one hertz more is GENE. The Key
        // checks pin each segment boundary down to the hertz.
        Assert.Equal("7", Plan.BandOf(7000000).Name);
        Assert.Equal("7", Plan.BandOf(7200000).Name);
        Assert.Equal("GENE", Plan.BandOf(7200001).Name);
        Assert.Equal("GENE", Plan.BandOf(5000).Name);
        Assert.Equal("BC", Plan.Key(7200001));
        Assert.Equal("BC", Plan.Key(2300000));
        Assert.Equal("HF", Plan.Key(2000001));
        Assert.Equal("LF", Plan.Key(1699999));
        Assert.Equal("HF", Plan.Key(1700000));
        Assert.Equal("HF", Plan.Key(29999999));
        Assert.Equal("LOW", Plan.Key(30000000));
        Assert.Equal("OTHER", Plan.Key(108000001));
        Assert.Equal("AIR", Plan.Key(137000000));
        Assert.Equal("VHF", Plan.Key(137000001));

        Assert.True(Plan.For(2400000, out var mode, out int step));
        Assert.Equal((RxMode.AM, 5000), (mode, step));
        Assert.True(Plan.For(500000, out mode, out step));
        Assert.Equal((RxMode.AM, 9000), (mode, step));
        Assert.True(Plan.For(200000000, out mode, out step));
        Assert.Equal((RxMode.FM, 12500), (mode, step));
        // Outside any planned segment, For returns false but still fills in USB with a 10 Hz step.
        Assert.False(Plan.For(2100000, out mode, out step));
        Assert.Equal((RxMode.USB, 10), (mode, step));
        Assert.False(Plan.For(110000000, out _, out _));
    }

    [Fact]
    public void FiltersAndTwinPbt()
    {
        Assert.Equal(2400, r.Width(RxMode.USB, 2));
        Assert.Equal(250, r.Width(RxMode.CW, 3));
        Assert.Equal(15000, r.Width(RxMode.FM, 1));

        // AdjustWidth changes the current mode's filter 2 width, and the changes add up across
        // calls. USB moves in 50 Hz steps (2400 to 2450) and is held between 50 and 4000 Hz.
        int Adjusted(RxMode m, int d) { r.Cur.Mode = m; r.AdjustWidth(d); return r.Width(m, 2); }
        Assert.Equal(2450, Adjusted(RxMode.USB, 1));
        Assert.Equal(4000, Adjusted(RxMode.USB, 100));
        Assert.Equal(50, Adjusted(RxMode.USB, -1000));
        Assert.Equal(6500, Adjusted(RxMode.AM, 1));
        Assert.Equal(20000, Adjusted(RxMode.AM, 100));
        Assert.Equal(11000, Adjusted(RxMode.FM, 1));
        Assert.Equal(180000, Adjusted(RxMode.WFM, 1));

        (float, float) Pb(RxMode m, int fil) { r.Cur.Mode = m; r.Cur.Fil = fil; r.Passband(out var lo, out var hi); return (lo, hi); }
        // The widths are put back to the Settings defaults because the calls above changed them.
        r.S.Widths = new Settings().Widths;
        // USB filter 2 (2400 Hz) runs from 100 to 2500 Hz above the carrier, and LSB mirrors it
        // below. CW's 500 Hz is centred on the 600 Hz pitch, giving 350 to 850.
        Assert.Equal((100f, 2500f), Pb(RxMode.USB, 2));
        Assert.Equal((-2500f, -100f), Pb(RxMode.LSB, 2));
        Assert.Equal((350f, 850f), Pb(RxMode.CW, 2));
        Assert.Equal((-850f, -350f), Pb(RxMode.CWR, 2));
        Assert.Equal((-2460f, -1960f), Pb(RxMode.RTTY, 2));
        Assert.Equal((1960f, 2460f), Pb(RxMode.RTTYR, 2));
        Assert.Equal((-3000f, 3000f), Pb(RxMode.AM, 2));

        r.Rotate(Knob.Pbt1, 12.5);                            // PBT1 +0.5
        // PBT1 moves only the low edge up by 500 Hz. In LSB the mirrored edge moves instead.
        Assert.Equal((600f, 2500f), Pb(RxMode.USB, 2));
        Assert.Equal((-2500f, -600f), Pb(RxMode.LSB, 2));
        // With both PBT knobs driven to their limits, CW filter 3 (250 Hz) is left with a 50 Hz
        // passband.
        r.Rotate(Knob.Pbt1, 100);
        r.Rotate(Knob.Pbt2, -100);
        Assert.Equal((600f, 650f), Pb(RxMode.CW, 3));        // never narrower than 50 Hz
        r.Press(Btn.Clr);
        Assert.Equal((0f, 0f, "TWIN PBT CLEAR"), (r.S.Pbt1, r.S.Pbt2, r.Toast));
    }

    [Fact]
    public void VfosSplitAndRit()
    {
        // A/B swaps to VFO B, and a second press swaps back.
        r.Press(Btn.AB);
        Assert.Equal((14074000L, RxMode.USB, "VFO B"), (r.Cur.Hz, r.Cur.Mode, r.Toast));
        r.Press(Btn.AB);
        Assert.Equal(7073000, r.Cur.Hz);

        r.Press(Btn.Split);
        // With split on, holding XFC makes Tick listen on the other VFO. Once split is off,
        // holding XFC has no effect.
        r.XfcHeld = true; r.Tick();
        Assert.Equal(14074000, r.Rx.AudioHz);
        r.XfcHeld = false; r.Tick();
        Assert.Equal(7073000, r.Rx.AudioHz);
        r.Press(Btn.Split);
        r.XfcHeld = true; r.Tick();
        Assert.Equal(7073000, r.Rx.AudioHz);
        r.XfcHeld = false;

        r.Press(Btn.Rit);
        Assert.Equal(MultiT.Rit, r.Multi);
        // With RIT on, each MULTI click adds 10 Hz to the listening frequency, so 5 clicks give
        // +50.
        r.Rotate(Knob.Multi, 5);
        r.Tick();
        Assert.Equal(7073050, r.Rx.AudioHz);
        r.Press(Btn.Clear);
        r.Tick();
        Assert.Equal((0, 7073000L), (r.S.RitHz, r.Rx.AudioHz));
        r.Rotate(Knob.Multi, 3);
        // A long press on RIT clears the offset. After a short press turns RIT off, offsets no
        // longer reach the listening frequency.
        r.Long(Btn.Rit);
        Assert.Equal(0, r.S.RitHz);
        r.Press(Btn.Rit);
        r.Rotate(Knob.Multi, 5);
        r.Tick();
        Assert.Equal(7073000, r.Rx.AudioHz);                  // RIT off

        // A=B copies VFO A into B. Tuning A afterwards leaves B where it was.
        r.Long(Btn.AB);
        Assert.Equal("A=B", r.Toast);
        r.SetFreq(7080000);
        Assert.Equal(7073000, r.Oth.Hz);
    }

    [Fact]
    public void MemoryChannels()
    {
        // A long press on V/M writes the current VFO (7073000 LSB) to channel 1. A short press
        // then recalls it into memory mode.
        r.Long(Btn.VM);
        Assert.Equal("MEMORY WRITE CH 1", r.Toast);
        r.SetFreq(14074000);
        r.Press(Btn.VM);
        Assert.Equal((true, 7073000L, RxMode.LSB), (r.S.MemMode, r.Cur.Hz, r.Cur.Mode));
        // In memory mode, MULTI steps the channel. A blank channel is announced but leaves the
        // frequency unchanged.
        r.Rotate(Knob.Multi, 1);
        Assert.Equal((2, "M-CH 2 BLANK", 7073000L), (r.S.MemCh, r.Toast, r.Cur.Hz));
        r.Press(Btn.VM);
        Assert.Equal((false, "VFO MODE"), (r.S.MemMode, r.Toast));
    }

    [Fact]
    public void MemoryPad()
    {
        // A long press on MPAD stores the current frequency. Short presses recall the newest entry
        // first and wrap around over the stored entries only: 14074000, then 7073000, then
        // 14074000 again.
        r.Press(Btn.Mpad);
        Assert.StartsWith("MPAD VUOTO", r.Toast);
        r.Long(Btn.Mpad);
        r.SetFreq(14074000);
        r.Long(Btn.Mpad);
        r.SetFreq(10000000);
        var recalled = new List<(long, string)>();
        for (int i = 0; i < 3; i++) { r.Press(Btn.Mpad); recalled.Add((r.Cur.Hz, r.Toast)); }
        Assert.Equal(new[] { (14074000L, "MPAD 1"), (7073000L, "MPAD 2"), (14074000L, "MPAD 1") }, recalled);
    }

    [Fact]
    public void MemoryScanStepsOverBlankChannels()
    {
        // Only channels 3 and 7 are written, so the scan from channel 1 must skip every blank one.
        foreach (var (ch, hz) in new[] { (3, 7010000L), (7, 14074000L) }) { r.S.MemCh = ch; r.SetFreq(hz); r.Long(Btn.VM); }
        r.S.MemCh = 1;
        r.StartScan(1);
        Assert.Equal("MEMORY SCAN", r.Toast);
        var seen = new List<int>();
        // Air.Until keeps the radio running until four distinct channel changes are recorded.
        // After 7 the scan wraps back to 3, skipping blank channel 1.
        Air.Until(r, () => { if (seen.Count == 0 || seen[^1] != r.S.MemCh) seen.Add(r.S.MemCh); return seen.Count == 4; }, 3);
        Assert.Equal(new[] { 1, 3, 7, 3 }, seen);
        Assert.Equal(7010000, r.Cur.Hz);
    }

    [Fact]
    public void MultiKnobFunctions()
    {
        var cycle = new List<MultiT>();
        // Each MultiClick moves MULTI to the next function, and nine clicks bring it back to Step.
        for (int i = 0; i < 9; i++) { r.MultiClick(); cycle.Add(r.Multi); }
        Assert.Equal(new[] { MultiT.Span, MultiT.Width, MultiT.Nb, MultiT.Nr, MultiT.Notch, MultiT.Rit, MultiT.Pitch, MultiT.Mem, MultiT.Step }, cycle);

        var s = r.S;
        // One click of every function from its default gives the numbers below. For example, Width
        // adds 50 to the USB filter 2 width of 2400.
        foreach (var t in Enum.GetValues<MultiT>()) { r.SetMulti(t); r.MultiRotate(1); }
        var after = new[] { r.Cur.Step, s.SpanIdx, r.Width(r.Cur.Mode, r.Cur.Fil), s.NbLevel, s.NrLevel, s.NotchHz, s.RitHz, s.CwPitch, s.MemCh };
        Assert.Equal(new[] { 100, 5, 2450, 6, 9, 1020, 10, 610, 2 }, after);

        // Large turns are clamped at each function's limit: NB 10, NR 15, notch 100 Hz, pitch 900
        // Hz, RIT -9999 Hz and channel 1.
        r.SetMulti(MultiT.Nb); r.MultiRotate(100);
        r.SetMulti(MultiT.Nr); r.MultiRotate(100);
        r.SetMulti(MultiT.Notch); r.MultiRotate(-1000);
        r.SetMulti(MultiT.Pitch); r.MultiRotate(1000);
        r.SetMulti(MultiT.Rit); r.MultiRotate(-5000);
        r.SetMulti(MultiT.Mem); r.MultiRotate(-5);
        Assert.Equal(new[] { 10, 15, 100, 900, -9999, 1 }, new[] { s.NbLevel, s.NrLevel, s.NotchHz, s.CwPitch, s.RitHz, s.MemCh });
    }

    [Fact]
    public void SetAndScopeMenus()
    {
        r.Press(Btn.Menu);
        // Each item's Change moves its setting, and Get shows the new value.
        static void ChangeEach(IEnumerable<MenuItem> items)
        {
            foreach (var item in items)
            {
                string shown = item.Get();
                item.Change(1);
                Assert.NotEqual(shown, item.Get());
            }
        }
        Assert.Equal((OvKind.Menu, 0), (r.Ov, r.MenuSel));
        Assert.Same(r.MenuList, r.CurMenu());
        // While a menu is open, MULTI moves the selection and stops at the last item. The tuning
        // step is untouched.
        r.SetMulti(MultiT.Step);
        r.MultiRotate(3);
        Assert.Equal((3, 10), (r.MenuSel, r.Cur.Step));       // moves the selection only
        r.MultiRotate(100);
        Assert.Equal(r.MenuList.Count - 1, r.MenuSel);
        // AUDIO OUTPUT asks Windows for its sound devices: left out here.
        ChangeEach(r.MenuList.Where(i => i.Name != "AUDIO OUTPUT"));
        // One Change(1) on each item leaves these values, for example a CW pitch 10 Hz above its
        // 600 default.
        Assert.Equal((1, 1, 1, 610, -54f), (r.S.SdrType, r.S.DirectMode, r.S.Ppm, r.S.CwPitch, r.S.S9Ref));
        r.Press(Btn.Menu);
        Assert.Equal(OvKind.None, r.Ov);

        r.Press(Btn.MScope);
        Assert.Same(r.ScopeList, r.CurMenu());
        ChangeEach(r.ScopeList);
        // ScopeFix is switched on and FixCenter takes the current frequency.
        Assert.Equal((5, true, r.Cur.Hz, false, 1, true), (r.S.SpanIdx, r.S.ScopeFix, r.S.FixCenter, r.S.AutoRef, r.S.Palette, r.S.Expd));
        r.Press(Btn.Exit);
        Assert.Equal(OvKind.None, r.Ov);
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        r.SetFreq(14100000);
        r.Long(Btn.VM);
        // Shutdown saves the settings to Air.Settings, and a new Radio loads them back, including
        // the memory written to channel 1.
        r.Shutdown();
        var again = new Radio();
        again.Shutdown();
        Assert.Equal((14100000L, 14100000L), (again.Cur.Hz, again.S.Mem[1].Hz));

        // Settings that are not valid JSON are ignored, and the radio starts from its defaults.
        File.WriteAllText(Air.Settings, "{ broken");
        var broken = new Radio();
        broken.Shutdown();
        Assert.Equal(7073000, broken.Cur.Hz);

        // Arrays that are too short are brought back to full size: 100 memories, 5 pad slots and
        // the default filter widths.
        File.WriteAllText(Air.Settings, "{\"Cur\":1,\"Mem\":[null],\"Pad\":[],\"Widths\":[1,2]}");
        var shortArrays = new Radio();
        shortArrays.Shutdown();
        Assert.Equal((14074000L, 100, 5, 2400), (shortArrays.Cur.Hz, shortArrays.S.Mem.Length, shortArrays.S.Pad.Length, shortArrays.Width(RxMode.USB, 2)));
    }
}
