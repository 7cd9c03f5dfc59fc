using ValdaLix.Services;

namespace ValdaLix.Tests;

public class LocationServiceTests
{
    private readonly LocationService _locations = new();

    private static string[] Codes(IEnumerable<Models.CountryGroup> groups) => groups.Select(g => g.Code).ToArray();

    [Fact]
    public void SearchByCityNameFindsItsCountry()
    {
        // Matching trims the query, ignores case and searches city names, not only country names.
        Assert.Equal(new[] { "GB" }, Codes(_locations.Filter("  LON ")));
    }

    [Fact]
    public void FastestAndDedicatedFiltersKeepTheirCountries()
    {
        Assert.Equal(new[] { "SG", "BD" }, Codes(_locations.Filter("", "Fastest")));
        Assert.Equal(new[] { "SG", "US", "GB" }, Codes(_locations.Filter("", "Dedicated IP")));
        Assert.Equal(new[] { "US" }, Codes(_locations.Filter("miami", "Dedicated IP")));
        // The two conditions combine: Miami is a dedicated city, but the US is not among the
        // fastest countries.
        Assert.Empty(_locations.Filter("miami", "Fastest"));
    }

    [Fact]
    public void CityCodeFindsItsCountryWhoseFastestCityHasTheLowestLoad()
    {
        // A city code finds its country too; Miami is expected because its load is below Los
        // Angeles'.
        var country = _locations.FindByCode("us_la");

        Assert.Equal("US", country?.Code);
        Assert.Equal("Miami", country!.FastestCity.Name);
        Assert.Null(_locations.FindByCode("XX"));
    }
}
