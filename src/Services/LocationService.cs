/*
 * Loads the country groups, each with its cities, from the first usable JSON file among several
 * candidate paths, or from a built-in list of four countries when none works. The constructor
 * loads once, and Filter and FindByCode only read AllCountryGroups afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValdaLix.Models;

namespace ValdaLix.Services;

public class LocationService
{
    public List<CountryGroup> AllCountryGroups { get; private set; } = new();

    public LocationService()
    {
        LoadLocations();
    }

    private void LoadLocations()
    {
        // Paths are tried in this order and the first usable one wins; the second climbs three
        // directories above the base directory.
        string[] checkPaths = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "country_groups.json"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Assets", "country_groups.json"),
            @"C:\Users\Alex Doe\Desktop\ValdaLix\windows_desktop\Assets\country_groups.json"
        };

        foreach (string path in checkPaths)
        {
            if (File.Exists(path))
            {
                // A read or parse failure is swallowed so the loop moves on to the next path.
                try
                {
                    string json = File.ReadAllText(path);
                    var groups = JsonSerializer.Deserialize<List<CountryGroup>>(json);
                    // A null or empty list counts as unusable, so an empty JSON array still leads
                    // to the fallback data.
                    if (groups != null && groups.Count > 0)
                    {
                        AllCountryGroups = groups;
                        return;
                    }
                }
                catch (Exception) { }
            }
        }

        // Fallback comprehensive mock data
        AllCountryGroups = new List<CountryGroup>
        {
            new CountryGroup { Code = "SG", Name = "Singapore", Flag = "🇸🇬", Cities = new List<CityItem>
            {
                new CityItem { Name = "Singapore", Code = "SG", CountryCode = "SG", Load = 12 }
            }},
            new CountryGroup { Code = "US", Name = "United States", Flag = "🇺🇸", Cities = new List<CityItem>
            {
                new CityItem { Name = "New York", Code = "US_NYC", CountryCode = "US", Load = 25 },
                new CityItem { Name = "Los Angeles", Code = "US_LA", CountryCode = "US", Load = 30 },
                new CityItem { Name = "Miami", Code = "US_MIAMI", CountryCode = "US", Load = 20 }
            }},
            new CountryGroup { Code = "GB", Name = "United Kingdom", Flag = "🇬🇧", Cities = new List<CityItem>
            {
                new CityItem { Name = "London", Code = "GB_LON", CountryCode = "GB", Load = 18 },
                new CityItem { Name = "Manchester", Code = "GB_MAN", CountryCode = "GB", Load = 22 }
            }},
            new CountryGroup { Code = "BD", Name = "Bangladesh", Flag = "🇧🇩", Cities = new List<CityItem>
            {
                new CityItem { Name = "Dhaka", Code = "BD", CountryCode = "BD", Load = 15 }
            }}
        };
    }

    public List<CountryGroup> Filter(string searchQuery, string filterMode = "Country")
    {
        IEnumerable<CountryGroup> query = AllCountryGroups;

        // The mode match is exact and case-sensitive; any other value, including the default
        // "Country", applies no code filter. Listed codes absent from the data simply match
        // nothing, so "Fastest" over the fallback data keeps only SG and BD.
        if (filterMode == "Fastest")
        {
            query = query.Where(g => g.Code == "SG" || g.Code == "BD" || g.Code == "IN" || g.Code == "MY" || g.Code == "AE");
        }
        else if (filterMode == "Dedicated IP")
        {
            query = query.Where(g => g.Code == "US" || g.Code == "GB" || g.Code == "SG" || g.Code == "DE" || g.Code == "JP" || g.Code == "NL");
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            // Matching is a case-insensitive substring test on a group's name and code or on any
            // city's name and code, so "lon" keeps GB through London.
            string term = searchQuery.Trim().ToLowerInvariant();
            query = query.Where(g =>
                g.Name.ToLowerInvariant().Contains(term) ||
                g.Code.ToLowerInvariant().Contains(term) ||
                g.Cities.Any(c => c.Name.ToLowerInvariant().Contains(term) || c.Code.ToLowerInvariant().Contains(term)));
        }

        // A blank or null query returns every group left after the mode filter.
        return query.ToList();
    }

    public CountryGroup? FindByCode(string code)
    {
        // Returns the first group whose own code or any city code equals the argument ignoring
        // case, so "us_la" gives the US group; returns null when nothing matches.
        return AllCountryGroups.FirstOrDefault(g => string.Equals(g.Code, code, StringComparison.OrdinalIgnoreCase) ||
                                                   g.Cities.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)));
    }
}
