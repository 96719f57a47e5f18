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
    }
}
