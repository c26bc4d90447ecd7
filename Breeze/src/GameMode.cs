/*
 * Difficulty levels with fixed values 0 to 2; Easy changes level-complete messages.
 */
namespace Breeze
{
    public enum GameMode
    {
        Easy=0,
        Normal=1,
        Hardcore=2
    }
}
