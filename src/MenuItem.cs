using System;

namespace IC7300Sdr;

/// <summary>One row of the SET menu: a name and how to show and change it.</summary>
public sealed class MenuItem
{
    /// <summary>
    /// Get supplies the text shown for the row, and Change is called with an integer.
    /// </summary>
    public string Name;
    public Func<string> Get;
    public Action<int> Change;
}
