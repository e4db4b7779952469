/*
 * Holds small pieces of state shared between services and views: favorite server identifiers, the
 * current server filter, and the filter state of the mod list. ModsFilterStore holds search text
 * plus independent flags for status, size and last-update ranges. It exposes HasActiveFilters as a
 * derived value, and each generated change hook raises a notification for it so bound views
 * refresh together with the flag itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Timers;
using Newtonsoft.Json;
using DraneLix.DTO;
using DraneLix.Helpers;

namespace DraneLix.Services
{
    public class FavoriteServersStore
    {
        /// <summary>
        /// A plain public field with no change notification, so other code sees updates only by
        /// reading it again. Strings are compared with the default case-sensitive equality.
        /// </summary>
        public HashSet<string> Favorites = new ();
    }

    public partial class FilterStore : ObservableObject
    {
        /// <summary>
        /// The generated CurrentFilter property raises PropertyChanged only when the whole Filter
        /// object is replaced, not when its members change.
        /// </summary>
        [ObservableProperty]
        private Filter _currentFilter = new ();
    }

    public partial class ModsFilterStore : ObservableObject
    {
        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private bool statusLoading;

        [ObservableProperty]
        private bool statusWaitingUpdate;

        [ObservableProperty]
        private bool statusError;

        [ObservableProperty]
        private bool statusInstalled;

        [ObservableProperty]
        private bool sizeUpTo1Mb;

        [ObservableProperty]
        private bool sizeUpTo10Mb;

        [ObservableProperty]
        private bool sizeUpTo100Mb;

        [ObservableProperty]
        private bool sizeUpTo1000Mb;

        [ObservableProperty]
        private bool sizeOver1000Mb;

        [ObservableProperty]
        private bool updatedLast1D;

        [ObservableProperty]
        private bool updatedLast7D;

        [ObservableProperty]
        private bool updatedLast30D;

        [ObservableProperty]
        private bool updatedThisYear;

        /// <summary>
        /// True when the search text has any non-whitespace character or any flag is set. For
        /// example, SearchText "   " with every flag false gives false.
        /// </summary>
        public bool HasActiveFilters =>
            !string.IsNullOrWhiteSpace(SearchText) ||
            StatusLoading ||
            StatusWaitingUpdate ||
            StatusError ||
            StatusInstalled ||
            SizeUpTo1Mb ||
            SizeUpTo10Mb ||
            SizeUpTo100Mb ||
            SizeUpTo1000Mb ||
            SizeOver1000Mb ||
            UpdatedLast1D ||
            UpdatedLast7D ||
            UpdatedLast30D ||
            UpdatedThisYear;

        /// <summary>
        /// Each assignment goes through a generated setter, which raises notifications only if the
        /// value actually changes. Resetting a store with three flags set therefore raises
        /// HasActiveFilters three times, and resetting an already clear store raises nothing.
        /// </summary>
        public void Reset()
        {
            SearchText = string.Empty;
            StatusLoading = false;
            StatusWaitingUpdate = false;
            StatusError = false;
            StatusInstalled = false;
            SizeUpTo1Mb = false;
            SizeUpTo10Mb = false;
            SizeUpTo100Mb = false;
            SizeUpTo1000Mb = false;
            SizeOver1000Mb = false;
            UpdatedLast1D = false;
            UpdatedLast7D = false;
            UpdatedLast30D = false;
            UpdatedThisYear = false;
        }

        /// <summary>
        /// The generated setters call these hooks after a value changes. A new flag needs its own
        /// hook here, plus entries in HasActiveFilters and Reset, or views will show a stale
        /// HasActiveFilters.
        /// </summary>
        partial void OnSearchTextChanged(string value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnStatusLoadingChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnStatusWaitingUpdateChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnStatusErrorChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnStatusInstalledChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnSizeUpTo1MbChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnSizeUpTo10MbChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnSizeUpTo100MbChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnSizeUpTo1000MbChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnSizeOver1000MbChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnUpdatedLast1DChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnUpdatedLast7DChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnUpdatedLast30DChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));

        partial void OnUpdatedThisYearChanged(bool value) => OnPropertyChanged(nameof(HasActiveFilters));
    }

}
