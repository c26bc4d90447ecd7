/*
 * Any value not listed, including an undefined enum number, falls back to Breeze blue in both
 * methods.
 */
namespace Breeze.Core;

public static class Accents
{
    // The colour and the display name for each accent choice.
    public static string Hex(this AccentChoice choice) => choice switch
    {
        AccentChoice.Purple => "#6c4cf1",
        AccentChoice.Orange => "#f97316",
        _ => "#4285f4",
    };

    public static string Label(this AccentChoice choice) => choice switch
    {
        AccentChoice.Purple => "Purple",
        AccentChoice.Orange => "Orange",
        _ => "Breeze blue",
    };
}
