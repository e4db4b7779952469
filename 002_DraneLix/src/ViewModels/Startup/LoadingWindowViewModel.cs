/*
 * Holds the bindable state of the startup loading window (scale, status text, progress, URL) plus
 * the nickname entry, whose validity flags are derived through NicknameRules.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.Utils;
using System;

namespace DraneLix.ViewModels.Startup
{
    public partial class LoadingWindowViewModel : ObservableObject
    {
        [ObservableProperty]
        private double _uiScale = 1.0;

        [ObservableProperty]
        private string _statusText = "LOADING";

        [ObservableProperty]
        private double _progress = 0;

        [ObservableProperty]
        private string _url = "HTTPS://MODHUB.EXAMPLE/LOAD/SOMETHING/MODS";

        [ObservableProperty]
        private string _nickname = string.Empty;

        public bool CanContinue => NicknameRules.IsValid(Nickname);
        public bool IsNicknameInvalid
        {
            get
            {
                // A nickname that normalizes to empty is not flagged, so a blank field shows no
                // error even though CanContinue, which checks the raw text, may be false.
                var val = NicknameRules.Normalize(Nickname);
                return !string.IsNullOrEmpty(val) && !NicknameRules.IsValid(val);
            }
        }

        /// <summary>
        /// The derived properties have no backing fields, so they are re-announced on every
        /// Nickname change.
        /// </summary>
        partial void OnNicknameChanged(string value)
        {
            OnPropertyChanged(nameof(CanContinue));
            OnPropertyChanged(nameof(IsNicknameInvalid));
        }
    }
}
