using System.Collections.Generic;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;

namespace SybeTix.Controls
{
    /// <summary>
    /// Blocking "working on it" overlay with a message; it offers no actions and the caller hides
    /// it when the work ends.
    /// </summary>
    public partial class LoadingOverlay : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public LoadingOverlay(string message)
        {
            InitializeComponent();
            messageText.Text = message ?? string.Empty;
        }

        public void FocusFirst() { }
        public bool MoveFocus(Direction direction) => true;
        public void ClearSelection() { }
        public List<ContextualAction> GetAvailableActions() => new();
        public void HandleAction(UIAction inputButton) { }
    }
}
