/*
 * A custom row-3 prefix is editable only when the style has a labelled third row, that row shows
 * its label, and the original prefix is not shown.
 */
namespace TelleNor.Core.Titles
{
    public sealed class TitleRowRules
    {
        public bool CanEditCustomRow3Prefix(TitleStyleCapabilities caps, bool row3HasVisibleLabel, bool showOriginalPrefix) =>
            caps.SupportsRow3 && caps.Row3HasVisibleLabel && row3HasVisibleLabel && !showOriginalPrefix;
    }
}
