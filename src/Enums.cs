/*
 * Enumerations naming front-panel buttons, rotary knobs, multi-function knob targets and overlay
 * panel kinds. No member has an explicit value, so each is numbered from zero in declaration
 * order.
 */
namespace IC7300Sdr;

public enum Btn
{
    Power,
    Transmit,
    Tuner,
    Vox,
    PAmp,
    Notch,
    Nb,
    Nr,
    Clr,
    Rit,
    Dtx,
    Clear,
    Split,
    AB,
    VM,
    Down,
    Up,
    Mpad,
    Xfc,
    AutoTune,
    Menu,
    Function,
    MScope,
    Quick,
    Exit,
    Speech,
}

public enum Knob
{
    Af,
    RfSql,
    Pbt1,
    Pbt2,
    Multi,
    Dial,
}

public enum MultiT
{
    Step,
    Span,
    Width,
    Nb,
    Nr,
    Notch,
    Rit,
    Pitch,
    Mem,
    Off,
}

public enum OvKind
{
    None,
    Mode,
    Fil,
    Band,
    Keypad,
    Function,
    Quick,
    Menu,
    ScopeSet,
}
