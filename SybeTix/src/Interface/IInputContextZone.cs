/*
 * A zone that lists contextual actions and handles an input named by string.
 */
using System.Collections.Generic;
using SybeTix.Input;

namespace SybeTix.Interface
{
    public interface IInputContextZone
    {
        List<ContextualAction> GetAvailableActions();
        void HandleAction(string inputButton);
    }
}
