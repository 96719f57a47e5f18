namespace SybeTix.Input
{
    /// <summary>
    /// Button binding shown in the action bar; the navigation manager compares InputButton to
    /// choose a sound.
    /// </summary>
    public class ContextualAction
    {
        public string Label { get; set; }
        public UIAction InputButton { get; set; }
        public Action Callback { get; set; }
        /// <summary>
        /// Drawn in the hint bar instead of the button's glyph (an OEM button picture).
        /// </summary>
        public System.Windows.Media.ImageSource CustomGlyph { get; set; }
    }
}
