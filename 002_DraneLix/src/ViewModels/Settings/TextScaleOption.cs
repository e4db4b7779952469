/*
 * Pairs a text scale factor with its label; ToString returns the label, so controls that fall back
 * to ToString show it.
 */
namespace DraneLix.ViewModels.Settings
{
    public sealed class TextScaleOption
    {
        public TextScaleOption(double value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public double Value { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}
