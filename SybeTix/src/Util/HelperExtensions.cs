using System.Windows;

namespace SybeTix.Util;

public static class HelperExtensions
{
    /// <summary>
    /// Walks the logical tree depth-first and returns matches in pre-order. The parent itself is
    /// never included, and a parent with no children gives an empty list.
    /// </summary>
    public static List<T> FindLogicalChildren<T>(this DependencyObject parent)
    where T : DependencyObject
{
    var results = new List<T>();

    // Explora todos los hijos lógicos (Children) de parent
    foreach (object rawChild in LogicalTreeHelper.GetChildren(parent))
    {
        // Si el hijo es DependencyObject, seguimos
        if (rawChild is not DependencyObject child)
            continue;

        // Si es del tipo que nos interesa, lo añadimos
        if (child is T typedChild)
            results.Add(typedChild);

        // Recorremos recursivamente sus hijos lógicos
        results.AddRange(FindLogicalChildren<T>(child));
    }

    return results;
}
}
