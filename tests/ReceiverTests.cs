using IC7300Sdr;
using Xunit;

/// <summary>The receiver's jobs, heard through the dongle stand-in as the panel drives Radio.</summary>
[Collection("radio")]
public sealed class ReceiverTests : IDisposable
{
    public void Dispose() => Air.Stop();

    [Theory]
    [InlineData(RxMode.USB, 7073000, "7074000 -30 CW 0", 1000)]
    [InlineData(RxMode.LSB, 7073000, "7072000 -30 CW 0", 1000)]
    [InlineData(RxMode.CW, 7030000, "7030600 -30 CW 0", 600)]
    [InlineData(RxMode.CWR, 7030000, "7029400 -30 CW 0", 600)]
    [InlineData(RxMode.RTTY, 7040000, "7037790 -30 CW 0", 2210)]
    // 100 Hz off, as a real crystal puts it: the DC tracker takes out a carrier on the exact centre.
    [InlineData(RxMode.AM, 9750000, "9750100 -30 AM 800", 800)]
    [InlineData(RxMode.FM, 145500000, "145500000 -50 FM 700", 700)]
    [InlineData(RxMode.WFM, 100000000, "100000000 -50 WFM 500", 500)]
    [InlineData(RxMode.USB, 21074000, "21075000 -30 CW 0", 1000)]   // direct sampling, mirrored
    public void EachModeIsHeard(RxMode mode, long dial, string signal, double tone)
    {
        var r = Air.Start(signal);
        r.SetFreq(dial);
        r.Cur.Mode = mode;
        var wav = Air.Record(r);
        Assert.Equal(dial < 24_000_000, r.Rx.DirectActive);
        Assert.True(Air.Rms(wav) > 0.01);
        Assert.InRange(Air.Tone(wav), tone - 10, tone + 10);
    }

    [Fact]
    public void AutoTuneMovesOntoACarrier()
    {
        var r = Air.Start("7075200 -40 CW 0");
        r.Cur.Mode = RxMode.USB;
        Air.Run(r, 0.5);
        r.AutoTune();
        Assert.InRange(r.Cur.Hz, 7073650, 7073750);
        Assert.InRange(Air.Tone(Air.Record(r)), 1450, 1550);
        // On an empty band the scope shows only noise, whose highest bin now and then stands
        // 6 dB above the average: the widest span keeps that rare, and three tries make it rarer.
        r.S.SpanIdx = Radio.SpanHz.Length - 1;
        r.SetFreq(7120000);
        r.Cur.Mode = RxMode.USB;
        Assert.True(Air.Until(r, () => r.Rx.Scope!.Fs == Receiver.TapFs[0] && r.Rx.Scope.Center == 7120000, 3));
        bool said = false;
        for (int i = 0; i < 3 && !said; i++) { Air.Run(r, 0.3); r.AutoTune(); said = r.Toast == "NO SIGNAL"; }
        Assert.True(said);
    }

    [Fact]
    public void SMeterFollowsTheSignalAndSquelchSilencesIt()
    {
        var r = Air.Start("7074000 -65 CW 0", "7084000 -45 CW 0");
        r.Cur.Mode = RxMode.USB;
        Air.Run(r, 0.5);
        float weak = r.SFrac();
        r.SetFreq(7083000);
        r.Cur.Mode = RxMode.USB;
        Air.Run(r, 0.5);
        Assert.True(r.SFrac() > weak + 0.1, $"{weak} -> {r.SFrac()}");
        Assert.True(Air.Rms(Air.Record(r)) > 0.01);
        r.Rotate(Knob.RfSql, 25);   // squelch at the top, above the -45 dBFS carrier
        var wav = Air.Record(r);
        Assert.False(r.Rx.SqlOpen);
        Assert.True(Air.Rms(wav) < 1e-3, Air.Rms(wav).ToString());
    }

    [Fact]
    public void BandScanHoldsOnASignalAndExitStopsIt()
    {
        var r = Air.Start("7080000 -30 CW 0");
        r.Cur.Mode = RxMode.USB;
        r.Rotate(Knob.RfSql, 15);   // squelch above the noise, below the carrier
        Air.Run(r, 0.3);
        r.Long(Btn.Up);
        Assert.True(r.Scanning);
        Assert.True(Air.Until(r, () => r.Cur.Hz >= 7076000, 3), "the scan did not move over the empty band");
        Air.Run(r, 1.5);
        long held = r.Cur.Hz;
        Air.Run(r, 1.5);
        Assert.Equal(held, r.Cur.Hz);
        Assert.InRange(held, 7077000, 7079900);
        r.Press(Btn.Exit);
        Assert.False(r.Scanning);
        Assert.Equal("SCAN STOP", r.Toast);
    }

    [Fact]
    public void AutoGainClearsAnOverload()
    {
        var r = Air.Start("145500000 -10 CW 0");
        r.Press(Btn.Vox);   // AUTO GAIN OFF
        r.SetFreq(145500000);
        Air.Run(r, 0.5);
        Assert.True(r.Rx.Overload);
        r.Press(Btn.Vox);   // AUTO GAIN ON
        bool cleared = Air.Until(r, () => !r.Rx.Overload, 3);
        Assert.True(cleared);
    }

    [Fact]
    public void PowerClosesAndReopensTheDevice()
    {
        var r = Air.Start("7074000 -30 CW 0");
        r.Press(Btn.Power);
        Assert.True(Air.Until(r, () => r.Rx.Status == "OFF" && !r.Rx.Connected, 2));
        r.Press(Btn.Power);
        Assert.True(Air.Until(r, () => r.Rx.Status == "OK" && r.Rx.Connected, 3));
        var none = Air.Start();
        Assert.True(Air.Until(none, () => none.Rx.Status == "NO SDR", 2));
    }
}
