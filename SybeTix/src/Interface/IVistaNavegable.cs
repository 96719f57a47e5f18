/*
 * Lets a zone replace the shown view with a new UserControl.
 */
using System.Windows.Controls;

namespace SybeTix.Interface
{
    public interface IVistaNavegable
    {
        void CambiarVista(UserControl nuevaVista);
    }
}
