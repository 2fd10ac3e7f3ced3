/*
 * Maps a frequency in Hz to a band plan. BandOf finds the listed band holding it, and Key names
 * the segment, adding broadcast and coarse ranges for frequencies off the bands. For picks a
 * default mode and tuning step from these, and returns false where no plan applies.
 */
namespace IC7300Sdr;

/// <summary>Band plan.</summary>
public static class Plan
{
    public static readonly BandDef[] Bands =
    {
        new("1.8", 1800000,2000000,1840000, RxMode.LSB,10),
        new("3.5", 3500000,3800000,3600000, RxMode.LSB,10),
        new("7", 7000000,7200000,7073000, RxMode.LSB,10),
        new("10",10100000,10150000,10120000, RxMode.USB,10),
        new("14",14000000,14350000,14074000, RxMode.USB,10),
        new("18",18068000,18168000,18100000, RxMode.USB,10),
        new("21",21000000,21450000,21074000, RxMode.USB,10),
        new("24",24890000,24990000,24915000, RxMode.USB,10),
        new("28",28000000,29700000,28400000, RxMode.USB,10),
        new("50",50000000,54000000,50313000, RxMode.USB,10),
        new("70",70000000,70500000,70200000, RxMode.USB,10),
        new("144",144000000,146000000,145500000, RxMode.FM,12500),
        new("430",430000000,440000000,433500000, RxMode.FM,12500),
        new("LW",148500,283500,198000, RxMode.AM,9000),
        new("MW",531000,1602000,1008000, RxMode.AM,9000),
        // shortwave broadcasting bands
        new("SW49",5900000,6200000,6070000, RxMode.AM,5000),
        new("SW31",9400000,9900000,9750000, RxMode.AM,5000),
        new("SW19",15100000,15800000,15400000, RxMode.AM,5000),
        new("CB",26965000,27405000,27185000, RxMode.AM,10000),
        new("FM",87500000,108000000,100000000, RxMode.WFM,100000),
        new("AIR",118000000,137000000,121500000, RxMode.AM,25000),
        new("MAR",156000000,163000000,156800000, RxMode.FM,25000),
        new("PMR",446000000,446200000,446100000, RxMode.FM,12500),
        // GENERAL - everything off the bands above
        new("GENE",10000,1766000000,10000000, RxMode.AM,1000),
    };

    /// <summary>
    /// Inclusive ranges that Key checks only for frequencies that fell into GENE.
    /// </summary>
    static readonly long[][] Bc =
    {   // further broadcast segments - anything else off the bands is the GENERAL band
        new[]{2300000L,2495000}, new[]{3200000L,3400000}, new[]{3900000L,4000000},
        new[]{4750000L,5060000}, new[]{7200000L,7450000}, new[]{11600000L,12100000},
        new[]{13570000L,13870000}, new[]{17480000L,17900000}, new[]{18900000L,19020000},
        new[]{21450000L,21850000}, new[]{25670000L,26100000},
    };

    public static BandDef BandOf(long hz)
    {
        // Bounds are inclusive. The last entry, GENE, is left out of the scan and returned when
        // nothing matches, e.g. 5000000 Hz.
        for (int i = 0; i < Bands.Length - 1; i++)
            if (hz >= Bands[i].Lo && hz <= Bands[i].Hi) return Bands[i];
        return Bands[^1];   // GENERAL
    }

    public static string Key(long hz)
    {   // which band-plan segment a frequency is in (the OFF bands included)
        var b = BandOf(hz);
        if (b.Name != "GENE") return b.Name;
        // A Bc match such as 2300000 to 2495000 wins before the LF and HF cut-offs below.
        foreach (var x in Bc) if (hz >= x[0] && hz <= x[1]) return "BC";
        if (hz < 1700000) return "LF";
        if (hz < 30000000) return "HF";
        if (hz < 87500000) return "LOW";
        if (hz >= 137000000) return "VHF";
        // Reached only from just above 108000000 to below 118000000, the gap between the FM and
        // AIR bands.
        return "OTHER";
    }

    public static bool For(long hz, out RxMode mode, out int step)
    {
        // Out parameters must be assigned, so these values are what a false result leaves.
        mode = RxMode.USB; step = 10;
        var b = BandOf(hz);
        if (b.Name != "GENE") { mode = b.Mode; step = b.Step; return true; }
        switch (Key(hz))
        {
            case "BC": mode = RxMode.AM; step = 5000; return true;
            case "LF": mode = RxMode.AM; step = 9000; return true;
            // E.g. 60000000 Hz lies between the 50 and 70 bands, so it is LOW and gets FM with
            // 12500 steps.
            case "LOW": case "VHF": mode = RxMode.FM; step = 12500; return true;
        }
        return false; // HF / OTHER - no plan
    }
}
