using System.Collections.Generic;
using System.Windows.Controls;
using SybeTix.Input;

namespace SybeTix.Interface
{
    public enum Direction { Up, Down, Left, Right }

    /// <summary>
    /// MoveFocus returning false at an edge is the cue to leave through LinkedZones.
    /// </summary>
    public interface INavigationZone  {


        /// <summary>
        /// The implementations shown deselect every item but keep their current index.
        /// </summary>
        void ClearSelection();
            /// Llamado cuando la zona recibe el foco por primera vez
            void FocusFirst();

            /// El D-Pad o cursor intenta mover el foco en esta dirección.
            /// Devuelve false si el borde está en esa dirección.
            bool MoveFocus(Direction direction);




        // Acciones disponibles en esta zona cuando tiene foco
        List<ContextualAction> GetAvailableActions();



            // Llamado con la acción de entrada enrutada a esta zona
            void HandleAction(UIAction inputButton);

            /// <summary>
            /// Mapa de hacia dónde sale cada borde.
            /// </summary>
            Dictionary<Direction, INavigationZone> LinkedZones { get; }

            /// <summary>
            /// Permite a la zona llamar a CambiarVista
            /// sin depender de la ventana directamente.
            /// </summary>
            IVistaNavegable Navegador { get; set; }

            /// <summary>
            /// An overlay's own zones, when it has several (null otherwise).
            /// </summary>
            ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }


     



    }
}
