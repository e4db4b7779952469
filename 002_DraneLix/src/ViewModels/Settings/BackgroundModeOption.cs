namespace DraneLix.ViewModels.Settings
{
    /// <summary>
    /// One background mode the settings offer: Value is the mode string that is saved
    /// ("DefaultVideo", "DefaultImage" or "Custom"); the name and description are shown to the user.
    /// </summary>
    public sealed class BackgroundModeOption
    {
        public BackgroundModeOption(string value, string displayName, string description)
        {
            Value = value;
            DisplayName = displayName;
            Description = description;
        }

        public string Value { get; }
        public string DisplayName { get; }
        public string Description { get; }
    }
}
