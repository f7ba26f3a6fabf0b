/*
 * Describes a modal layer exposing its open state, open-state change notifications and a view for
 * initial focus.
 */
using Microsoft.Maui.Controls;

namespace Until.Pages
{
    public interface IModalLayer
    {
        bool IsOpen { get; }
        event System.Action OpenChanged;
        View InitialFocus { get; }
    }
}
