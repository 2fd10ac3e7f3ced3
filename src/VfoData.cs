namespace IC7300Sdr;

/// <summary>One VFO context: frequency, mode, filter and tuning step.</summary>
public sealed class VfoData
{
    /// <summary>
    /// A new VFO starts at 7073000 Hz with filter 2 and step 10.
    /// </summary>
    public long Hz = 7073000;
    public RxMode Mode;
    public int Fil = 2;
    public int Step = 10;
}
