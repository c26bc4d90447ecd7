/*
 * Whether the pointer in use can hover: a mouse or a pen can, a finger cannot. Controls that appear
 * only on hover stay hidden for touch.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;

namespace Breeze.Views;

internal static class PointerHover
{
    public static bool IsOn { get; private set; } = true;

    /// <summary>Follows the device of every pointer that moves onto or presses in the element.</summary>
    public static void Follow(UIElement element)
    {
        var handler = new PointerEventHandler((_, args) => IsOn = args.Pointer.PointerDeviceType != PointerDeviceType.Touch);
        element.AddHandler(UIElement.PointerEnteredEvent, handler, true);
        element.AddHandler(UIElement.PointerPressedEvent, handler, true);
    }
}
