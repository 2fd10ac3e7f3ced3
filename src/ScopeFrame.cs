namespace IC7300Sdr;

/// <summary>Published by the audio thread; rendered by the UI thread.</summary>
sealed class ScopeFrame
{
    /// <summary>
    /// null! only silences the nullable warning. Nothing here sets it.
    /// </summary>
    public float[] Db = null!;
    public double Fs;
    public long Center, Seq;
}
