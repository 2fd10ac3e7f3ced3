/*
 * Draws the radio's front-panel photo with a live LCD, LEDs and knob pointers on top, and turns
 * mouse input over it into calls on a Radio. Attach must run first: until then OnRender draws only
 * the photo and every input handler returns at once. A render-priority timer ticks about every 33
 * ms; each tick polls the radio for long-press timing, XFC hold and its own Tick, turns the main
 * dial image to follow frequency changes, then requests a repaint. A mouse press is routed to the
 * LCD, a button or a knob, and later move, release, right-click and wheel events act on that
 * choice.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IC7300Sdr;

// 1600x722 UI true to the real IC-7300 panel. Buttons/knobs are invisible
// click zones placed over the photo.
//
// Coordinates are in DIPs; the photo fills PW x PH DIPs exactly.
public sealed class RadioPanel : FrameworkElement
{
    const double PW = 1600, PH = 722;   // DIP size of the panel
    /// <summary>
    /// Origin of the LCD inside the panel. Rendering translates by it, and mouse points are shifted
    /// by it before they are passed to Lcd, so Lcd only sees its own coordinates.
    /// </summary>
    const double LX = 422, LY = 148;    // LCD DIP origin

    // Knob centres: AF/RF-SQL, PBT, multi, main dial
    static readonly Point CAf = new(275, 508), CPbt = new(275, 198), CMulti = new(1183, 185), CDial = new(1403, 497);
    /// <summary>
    /// Used both as the outer pointer ring and as the hit radius. Inside it, a distance of 45.1 or
    /// less selects the inner concentric knob (RfSql or Pbt1) instead of the outer one.
    /// </summary>
    const double RKnob = 82;        // AF / Pbt dial-ticks ring radius (on the photo)
    const double RMulti = 52;       // Multi dial photo radius
    /// <summary>
    /// Larger than RFace, so the dial can be grabbed a little outside its drawn face.
    /// </summary>
    const double RDial = 188;       // whole main dial (big surround) grab zone
    const double RFace = 151;       // dial face photo radius
    const double RHole = 58;        // finger-hole knob photo radius
    const double HoleOff = 82;      // finger-hole offset along its pointer
    Radio? R; Lcd? lcd; DispatcherTimer? timer;
    /// <summary>
    /// A point that falls in two zones goes to whichever entry BtnAt meets first. Led indexes this
    /// table directly, so every Btn passed to Led needs an entry here.
    /// </summary>
    readonly Dictionary<Btn, Rect> btns = new()
    {   // hit zones in panel DIPs
        [Btn.Power] = new Rect(42, 108, 110, 54),
        [Btn.Transmit] = new Rect(42, 188, 110, 44),
        [Btn.Tuner] = new Rect(42, 258, 110, 42),
        [Btn.Vox] = new Rect(42, 325, 110, 40),
        [Btn.PAmp] = new Rect(186, 303, 76, 34),
        [Btn.Notch] = new Rect(283, 303, 79, 34),
        [Btn.Nb] = new Rect(186, 358, 76, 32),
        [Btn.Nr] = new Rect(283, 358, 79, 32),
        [Btn.Clr] = new Rect(303, 92, 40, 20),
        [Btn.Rit] = new Rect(1282, 108, 90, 37),
        [Btn.Dtx] = new Rect(1385, 108, 80, 37),
        [Btn.Clear] = new Rect(1480, 108, 88, 37),
        [Btn.Split] = new Rect(1282, 165, 90, 37),
        [Btn.AB] = new Rect(1385, 165, 80, 37),
        [Btn.VM] = new Rect(1480, 165, 88, 37),
        [Btn.Down] = new Rect(1282, 223, 80, 32),
        [Btn.Up] = new Rect(1385, 223, 80, 32),
        [Btn.Mpad] = new Rect(1504, 224, 60, 60),
        [Btn.Xfc] = new Rect(1143, 278, 80, 80),      // hold-to-use
        [Btn.AutoTune] = new Rect(1135, 520, 65, 40),
        [Btn.Menu] = new Rect(440, 608, 108, 45),
        [Btn.Function] = new Rect(572, 608, 110, 45),
        [Btn.MScope] = new Rect(705, 608, 107, 45),
        [Btn.Quick] = new Rect(838, 608, 105, 45),
        [Btn.Exit] = new Rect(968, 608, 110, 45),
        [Btn.Speech] = new Rect(1135, 618, 75, 42),
    };

    /// <summary>
    /// State of the button being held. It is set on mouse down, checked by Poll for a long press,
    /// and cleared on mouse up.
    /// </summary>
    Btn? pressed; DateTime pressAt; bool longFired;

    // knob dragging
    Knob? drag; double lastAng; double accum; Point downPt; bool moved; bool onLcd;
    // Visible knob positions (fields so they survive frames).
    double dialAng, multiAng;
    /// <summary>
    /// Zero means there is no earlier reading yet, so the first poll only records the frequency.
    /// </summary>
    long lastHz;

    readonly BitmapImage photo = new(new Uri("pack://application:,,,/Assets/radio_front.png"));
    readonly BitmapImage faceImg = new(new Uri("pack://application:,,,/Assets/dial_face.png"));
    readonly BitmapImage holeImg = new(new Uri("pack://application:,,,/Assets/dial_hole.png"));

    public RadioPanel()
    {
        Width = PW; Height = PH; Focusable = true;
        SnapsToDevicePixels = true;
    }

    public void Attach(Radio r)
    {
        R = r;
        lcd = new Lcd(r);
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) => { Poll(); InvalidateVisual(); };
        timer.Start();
    }

    void Poll()
    {
        // A hold longer than 650 ms fires Long once. longFired stops it repeating and also stops
        // the short Press on release.
        if (pressed != null && !longFired && (DateTime.Now - pressAt).TotalMilliseconds > 650)
        { longFired = true; R!.Long(pressed.Value); }
        R!.XfcHeld = pressed == Btn.Xfc;
        R.Tick();
        var h = R.Cur.Hz;
        if (lastHz != 0 && h != lastHz)
        {
            // Frequency change measured in tuning steps. For example, with a 100 Hz step,
            // 7,100,000 to 7,100,500 gives 5. Math.Max guards against a zero step.
            double d = (double)(h - lastHz) / Math.Max(1, R.Cur.Step);
            // Large jumps are reduced modulo 100 so the dial does not spin many turns. For
            // example, 12345 becomes 45, and the sign is kept.
            if (Math.Abs(d) > 360) d %= 100;                 // mode change
            // 3.6° per step, so 100 steps make one full turn. The % keeps the angle within ±360.
            dialAng = (dialAng + d * 3.6) % 360;
        }
        lastHz = h;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawImage(photo, new Rect(0, 0, PW, PH));
        if (R == null) return;
        // Refreshed every frame so the LCD follows the current monitor DPI.
        lcd!.Ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var S = R.S;

        // covers the standby picture; the real LCD face is mostly black
        dc.DrawRoundedRectangle(Brushes.Black, null, new Rect(420, 146, 674, 401), 3, 3);

        // The clip keeps LCD drawing inside Lcd.W by Lcd.H. The two Pops remove the clip first and
        // then the translation.
        dc.PushTransform(new TranslateTransform(LX, LY));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, Lcd.W, Lcd.H)));
        lcd!.Draw(dc);
        dc.Pop(); dc.Pop();

        if (!S.Power) dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30,30,30)),
                                       null, new Rect(56, 116, 82, 12));     // OLED dim

        // tuner / vox / preamp / notch / nb / nr / rit / dtx / split / vm LEDs
        Led(dc, Btn.Tuner, S.AutoMode);
        Led(dc, Btn.Vox, S.AutoGain);
        Led(dc, Btn.PAmp, S.PAmp > 0 || S.Att);
        Led(dc, Btn.Notch, S.NotchMode > 0);
        Led(dc, Btn.Nb, S.Nb);
        Led(dc, Btn.Nr, S.Nr);
        Led(dc, Btn.Rit, S.RitOn);
        Led(dc, Btn.Dtx, R.Recording);
        Led(dc, Btn.Split, S.Split);
        Led(dc, Btn.VM, S.MemMode);
        // Ov holds a single value, so at most one of these four overlay LEDs is lit.
        Led(dc, Btn.Menu, R.Ov == OvKind.Menu);
        Led(dc, Btn.Function, R.Ov == OvKind.Function);
        Led(dc, Btn.MScope, R.Ov == OvKind.ScopeSet);
        Led(dc, Btn.Quick, R.Ov == OvKind.Quick);
        Led(dc, Btn.Speech, R.Locked);
        Led(dc, Btn.AutoTune, R.Scanning);

        // receive lamp: lit while squelch is open and a signal is present
        bool rxLit = S.Power && R.Rx.SqlOpen && R.Rx.Connected && R.SFrac() > 0.02f;
        // Besides the squelch and connection checks, the lamp needs SFrac above 0.02.
        dc.DrawRoundedRectangle(rxLit ? new SolidColorBrush(Color.FromRgb(120, 235, 60))
                                      : new SolidColorBrush(Color.FromRgb(45, 60, 30)),
                                null, new Rect(1148, 439, 34, 12), 5, 5);

        // A value of 0 points at -135°, 1 at +135° and 0.5 straight up. The PBT pointers below use
        // ±135 scaled by the shift value.
        Tick(dc, CAf, RKnob, -135f + 270f * S.Af, 0);
        Tick(dc, CAf, 45.1, -135f + 270f * S.RfSql, 1);
        Tick(dc, CPbt, RKnob, 135f * S.Pbt2, 0);
        Tick(dc, CPbt, 45.1, 135f * S.Pbt1, 1);
        Tick(dc, CMulti, RMulti, multiAng, 0);
        DrawDial(dc);

        // Mpad and XFC get a round highlight to match their circular hit zones.
        if (pressed is Btn pb && btns.ContainsKey(pb))                        // press highlight
        {
            var r = btns[pb]; var fl = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255));
            if (pb == Btn.Mpad || pb == Btn.Xfc) dc.DrawEllipse(fl, null, new Point(r.X+r.Width/2, r.Y+r.Height/2), r.Width/2, r.Height/2);
            else dc.DrawRoundedRectangle(fl, null, r, 5, 5);
        }
    }

    void DrawDial(DrawingContext dc)
    {
        // 1) static dial face
        double fs = RFace * 2 + 2;          // 304
        dc.DrawImage(faceImg, new Rect(CDial.X - RFace - 1, CDial.Y - RFace - 1, fs, fs));
        // 2) finger hole riding HoleOff out from the centre at dialAng
        double a = dialAng * Math.PI / 180;
        // 0° puts the hole straight above the centre, and angles increase clockwise because screen
        // y grows downward. For example, 90° gives (CDial.X+82, CDial.Y).
        double kx = CDial.X + HoleOff * Math.Sin(a), ky = CDial.Y - HoleOff * Math.Cos(a);
        double hs = RHole * 2 + 2;          // 118
        dc.DrawImage(holeImg, new Rect(kx - RHole-1, ky - RHole-1, hs, hs));
    }

    void Led(DrawingContext dc, Btn b, bool on)
    {
        if (!on) return;
        var r = btns[b];
        var lit = new SolidColorBrush(Color.FromRgb(165, 235, 55));
        dc.DrawRoundedRectangle(lit, null, new Rect(r.X + r.Width*0.2, r.Y + 4,
                                                    r.Width*0.6, 5), 2, 2);
    }

    // Pointer tick drawn on a knob ring at the given angle.
    void Tick(DrawingContext dc, Point c, double rad, double deg, int style)
    {
        // Subtracting 90 makes 0° point up. The stroke runs from 16 to 3 DIPs inside the ring
        // radius.
        double a = (deg - 90) * Math.PI / 180;
        double y0 = rad - 16, y1 = rad - 3;
        Color col = Color.FromRgb(255, 150, 20);
        dc.DrawLine(new Pen(new SolidColorBrush(col), 3.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new Point(c.X + Math.Cos(a)*y0, c.Y + Math.Sin(a)*y0),
            new Point(c.X + Math.Cos(a)*y1, c.Y + Math.Sin(a)*y1));
    }

    // ---------- input ----------
    Knob? KnobAt(Point p, out Point center, out double rad)
    {
        center = default; rad = 0;
        // Checked in order AF, PBT, Multi, then Dial. Only the centre is returned through the out
        // parameters; the drag code later finds it again through CenterOf.
        if (Dist(p, CAf) <= RKnob) { center = CAf; rad = RKnob;
            return Dist(p, CAf) <= 45.1 ? Knob.RfSql : Knob.Af; }
        if (Dist(p, CPbt) <= RKnob) { center = CPbt; rad = RKnob;
            return Dist(p, CPbt) <= 45.1 ? Knob.Pbt1 : Knob.Pbt2; }
        if (Dist(p, CMulti) <= RMulti) { center = CMulti; rad = RMulti; return Knob.Multi; }
        if (Dist(p, CDial) <= RDial) { center = CDial; rad = RDial; return Knob.Dial; }
        return null;
    }
    static double Dist(Point a, Point b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return Math.Sqrt(dx*dx + dy*dy); }
    static Point CenterOf(Knob k) => k switch {
        Knob.Af or Knob.RfSql => CAf, Knob.Pbt1 or Knob.Pbt2 => CPbt, Knob.Multi => CMulti, _ => CDial };

    // LCD area in panel coords (DIPs)
    static bool InLcd(Point p) => p.X >= LX && p.X < LX+Lcd.W && p.Y >= LY && p.Y < LY+Lcd.H;

    Btn? BtnAt(Point p)
    {
        foreach (var (b, r) in btns)
        {   // Mpad and XFC are round, so their hit zone is the inscribed circle.
            if (b == Btn.Mpad || b == Btn.Xfc)
            {
                var center = new Point(r.X + r.Width/2, r.Y + r.Height/2);
                if (Dist(p, center) <= r.Width/2) return b;
            }
            else if (r.Contains(p)) return b;
        }
        return null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (R == null) return;
        Focus();
        var p = e.GetPosition(this);
        // Cleared on every press so that state left from an earlier gesture cannot leak into this
        // one.
        downPt = p; moved = false; onLcd = false;
        // The LCD is tested before buttons and knobs, so it wins wherever it overlaps them.
        if (InLcd(p))
        {
            onLcd = true;
            lcd!.Click(new Point(p.X - LX, p.Y - LY));
            CaptureMouse();
            return;
        }
        var b = BtnAt(p);
        if (b != null) { pressed = b; pressAt = DateTime.Now; longFired = false; CaptureMouse(); return; }
        var k = KnobAt(p, out var center, out _);
        // The starting angle is recorded and accum is reset, so a leftover fraction from the last
        // drag does not count.
        if (k != null) { drag = k; lastAng = Math.Atan2(p.Y - center.Y, p.X - center.X) * 180/Math.PI; accum = 0; CaptureMouse(); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (R == null) return;
        var p = e.GetPosition(this);
        if (onLcd && e.LeftButton == MouseButtonState.Pressed)
        {
            lcd!.Drag(new Point(p.X - LX, p.Y - LY));
            return;
        }
        if (drag is Knob k && e.LeftButton == MouseButtonState.Pressed)
        {
            var c = CenterOf(k);
            var ang = Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;
            double d = ang - lastAng;
            // Wraps the change into ±180 so crossing the Atan2 seam does not jump a full turn. For
            // example, moving from 170° to -170° gives -340, which becomes +20.
            if (d > 180) d -= 360; if (d < -180) d += 360;
            lastAng = ang; moved = true;
            Apply(k, d);
        }
    }
    
    /// <summary>
    /// Multi and Dial send whole steps: 10° per Multi step, and 3.6° per Dial step to match Poll.
    /// The fraction carries over in accum. The (int) cast truncates toward zero, so the remainder
    /// keeps its sign. For example, a 5° dial drag gives 1.389, sends 1 and leaves 0.389. Other
    /// knobs get a continuous value of deg/5.4, which is 50 units over 270°.
    /// </summary>
    void Apply(Knob k, double deg)
    {
            switch (k)
            {
                case Knob.Multi:
                    multiAng += deg; accum += deg/10.0;
                    { int s = (int)accum; if (s != 0) { R!.Rotate(k, s); accum -= s; } } break;
                case Knob.Dial:
                    accum += deg / 3.6;
                    { int s = (int)accum; if (s != 0) { R!.Rotate(k, s); accum -= s; } } break;
                default:
                    R!.Rotate(k, deg / 5.4); break;
            }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (R == null) return;
        ReleaseMouseCapture();
        if (pressed is Btn b)
        {
            // If the long press already fired, releasing only ends the hold.
            if (!longFired) R.Press(b);
            pressed = null;
        }
        else if (drag is Knob k)
        {
            // Releasing Multi without any drag movement counts as pressing its switch.
            if (!moved && k == Knob.Multi) R.MultiClick();   // its switch
            drag = null;
        }
        onLcd = false;
    }
    // Right-click = the radio's long-press function.
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (R == null) return;
        var p = e.GetPosition(this);
        // A right-click on the LCD acts as Exit.
        if (InLcd(p)) { R.Press(Btn.Exit); return; }
        var b = BtnAt(p);
        if (b != null) { R.Long(b.Value); return; }
        var k = KnobAt(p, out _, out _);
        if (k != null) R.ResetKnob(k.Value);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (R == null) return;
        var p = e.GetPosition(this);
        // Only the sign of Delta is used, so each wheel event is exactly one step.
        int dir = e.Delta > 0 ? 1 : -1;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (InLcd(p)) { lcd!.Wheel(new Point(p.X - LX, p.Y - LY), dir); return; }
        // Outside every knob the wheel tunes the main dial, 10 steps with Ctrl held. Its image
        // then turns through Poll as Hz changes.
        var k = KnobAt(p, out _, out _) ?? Knob.Dial;
        if (k == Knob.Multi) { R.Rotate(Knob.Multi, dir); multiAng += dir * 10; }
        else if (k == Knob.Dial) R.Rotate(Knob.Dial, dir * (ctrl ? 10 : 1));
        else R.Rotate(k, dir);
    }
}
