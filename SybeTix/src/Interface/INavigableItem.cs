/*
 * An element that a navigation zone can mark selected or focus.
 */
using SybeTix.Controls;

namespace SybeTix.Interface
{
    public interface INavigableItem
    {
        void SetSelected(bool selected);
        void FocusItem();
        bool IsSelected {  get; set; }
    }


}
