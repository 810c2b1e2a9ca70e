using System;

namespace EvroNo
{
    /// <summary>
    /// Parameterless delegate in the EvroNo namespace, so within it this name hides
    /// System.EventHandler.
    /// </summary>
    public delegate void EventHandler();
}
