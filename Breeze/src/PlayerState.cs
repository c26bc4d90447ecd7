/*
 * Player states, from idle and tutorial waiting to death or completion.
 */
namespace Breeze
{
    public enum PlayerState
    {
        Idle,
        WaitingForTutorial,
        LockedAtStart,
        Playing,
        Dead,
        LevelComplete
    }
}
