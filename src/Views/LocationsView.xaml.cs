/*
 * Shows the country list from LocationService, narrowed by the search box text and one active
 * filter chip, and starts a connection when a country row or a city is clicked. Search and chip
 * changes go through ApplyFilter. ChevronToggle_Click repeats the same list rebuild but leaves the
 * counter alone. Each connect click first asks MainWindow for a login, then stores the chosen
 * server in SettingsService, raises LocationSelectedAndConnectRequested, and only then awaits
 * TunnelService.SwitchLocationAsync.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValdaLix.Models;
using ValdaLix.Services;

namespace ValdaLix.Views;

public partial class LocationsView : UserControl
{
    private readonly LocationService _locationService;
    private readonly SettingsService _settingsService;
    private readonly TunnelService _tunnelService;
    /// <summary>
    /// Passed as the second argument to LocationService.Filter. It starts as "Country", and
    /// FilterChip_Click replaces it with the clicked chip's Tag string.
    /// </summary>
    private string _activeFilter = "Country";

    /// <summary>
    /// Carries no arguments. It is raised after the selection is saved and before the tunnel switch
    /// is awaited.
    /// </summary>
    public event Action LocationSelectedAndConnectRequested;

    public LocationsView(LocationService locationService, SettingsService settingsService, TunnelService tunnelService)
    {
        InitializeComponent();
        _locationService = locationService;
        _settingsService = settingsService;
        _tunnelService = tunnelService;

        // The first filter runs on Loaded, once the named controls are ready. Loaded can fire
        // again when the view is re-added, and each time it re-runs the filter.
        this.Loaded += (s, e) =>
        {
            ApplyFilter();
        };
    }

    private void ApplyFilter()
    {
        // Without a service there is nothing to filter, so the list and the counter keep their
        // current contents.
        if (_locationService == null) return;
        string search = TxtSearch.Text;
        var filteredCountries = _locationService.Filter(search, _activeFilter);

        // Clearing ItemsSource first forces the list to rebuild, even if Filter hands back the
        // same collection instance, because assigning an identical reference would not refresh the
        // items.
        ListCountries.ItemsSource = null;
        ListCountries.ItemsSource = filteredCountries;

        // Update text counter
        TxtLocationCount.Text = $"{filteredCountries.Count} countries ({filteredCountries.Sum(g => g.Cities.Count)} servers)";
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder and the clear button are mutually exclusive: the placeholder shows only
        // when the box is empty, the clear button only when it holds text.
        bool hasText = !string.IsNullOrEmpty(TxtSearch.Text);
        TxtPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        BtnClearSearch.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Only clears the text. The TextChanged event that follows hides the button, shows the
        // placeholder and refilters.
        TxtSearch.Text = "";
    }

    private void FilterChip_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button with a string Tag are ignored, and the filter
        // stays as it was.
        if (sender is Button btn && btn.Tag is string tag)
        {
            _activeFilter = tag;
            HighlightActiveChip(btn);
            ApplyFilter();
        }
    }

    private void HighlightActiveChip(Button activeBtn)
    {
        // All three chips are reset first, so only the clicked one ends up highlighted.
        ResetChipStyle(ChipCountry, "Country");
        ResetChipStyle(ChipFastest, "Fastest");
        ResetChipStyle(ChipDedicated, "Dedicated IP");

        // Template parts are looked up by name. If the border or the text block is missing, the
        // chip is left unchanged without any error.
        var chipBorder = activeBtn.Template.FindName("chipBorder", activeBtn) as System.Windows.Controls.Border;
        if (chipBorder != null)
        {
            var chipTxt = activeBtn.Template.FindName("chipTxt", activeBtn) as TextBlock;
            if (chipTxt != null)
            {
                chipBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 201, 178));
                chipTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 15, 18));
                chipTxt.FontWeight = FontWeights.Bold;
            }
        }
    }

    private void ResetChipStyle(Button btn, string label)
    {
        // Undoes the highlight: dark background, muted text, normal weight. A missing template
        // part is handled the same way as in the highlight.
        var chipBorder = btn.Template.FindName("chipBorder", btn) as System.Windows.Controls.Border;
        if (chipBorder != null)
        {
            var chipTxt = btn.Template.FindName("chipTxt", btn) as TextBlock;
            if (chipTxt != null)
            {
                chipBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 26, 34));
                chipTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 153, 168));
                chipTxt.FontWeight = FontWeights.Normal;
            }
        }
    }

    private async void CountryRow_Click(object sender, RoutedEventArgs e)
    {
        // If the view is not hosted in a MainWindow, the login check is skipped and the click goes
        // ahead.
        var mainWindow = Window.GetWindow(this) as MainWindow;
        if (mainWindow != null)
        {
            if (!mainWindow.EnsureLoggedIn()) return;
        }

        if (sender is FrameworkElement el && el.Tag is CountryGroup group)
        {
            // Connect to the country with its fastest/best city
            var fastestCity = group.FastestCity;
            // An empty group code falls back to the fastest city's code. For example, Code "" with
            // a city code of "DE" gives "DE".
            var countryCode = string.IsNullOrEmpty(group.Code) ? fastestCity.CountryCode : group.Code;

            _settingsService.UpdateSelectedServer(group.Name, countryCode, fastestCity.Name, group.Flag);
            LocationSelectedAndConnectRequested?.Invoke();
            // Awaited last, so the saved selection and the event are already in place while the
            // switch runs.
            await _tunnelService.SwitchLocationAsync(group.Name, countryCode, fastestCity.Name, group.Flag);
        }
    }

    private void ChevronToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.Tag is CountryGroup group)
        {
            // Flips the flag on the group object, then rebuilds the list the same way ApplyFilter
            // does, so the row templates pick up the new state.
            group.IsExpanded = !group.IsExpanded;
            // Refresh filter binding
            string search = TxtSearch.Text;
            var filteredCountries = _locationService.Filter(search, _activeFilter);
            ListCountries.ItemsSource = null;
            ListCountries.ItemsSource = filteredCountries;
        }
    }

    private async void CityItem_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = Window.GetWindow(this) as MainWindow;
        if (mainWindow != null)
        {
            if (!mainWindow.EnsureLoggedIn()) return;
        }

        if (sender is FrameworkElement el && el.Tag is CityItem city)
        {
            // Connect to this specific city
            var country = _locationService.FindByCode(city.CountryCode) ?? new CountryGroup { Name = city.CountryCode, Code = city.CountryCode, Flag = "🌐" };
            // This only differs from city.CountryCode when the found group has an empty Code.
            var countryCode = string.IsNullOrEmpty(country.Code) ? city.CountryCode : country.Code;

            _settingsService.UpdateSelectedServer(country.Name, countryCode, city.Name, country.Flag);
            LocationSelectedAndConnectRequested?.Invoke();
            await _tunnelService.SwitchLocationAsync(country.Name, countryCode, city.Name, country.Flag);
        }
    }
}
