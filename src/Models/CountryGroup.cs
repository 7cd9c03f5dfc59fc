using System.Collections.Generic;
using System.Linq;

namespace ValdaLix.Models;

public class CityItem
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public int Load { get; set; }
}

public class CountryGroup
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Flag { get; set; } = "";
    /// <summary>
    /// Keep this non-empty: on an empty list FastestCity gives null despite its type, and among
    /// equal loads the first city wins.
    /// </summary>
    public List<CityItem> Cities { get; set; } = new();
    public bool IsExpanded { get; set; }

    // The city with the lowest load.
    public CityItem FastestCity => Cities.MinBy(c => c.Load)!;
}
