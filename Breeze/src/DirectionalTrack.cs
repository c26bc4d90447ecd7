/*
 * Tracks a position and a heading that moves it forward, with one snapshot slot that can save both
 * and later restore them. Being a struct, calling Move or Store on a copy (for example one
 * returned by a property) leaves the original unchanged.
 */
using Microsoft.Xna.Framework;
using Kitae;

namespace Breeze
{
    /// <summary>
    /// Models the movement of player
    /// </summary>
    public struct DirectionalTrack
    {
        float memberDirection;
        Vector2 memberLocation;
        float storeDirection;
        Vector2 storeLocation;

        public float Direction
        {
            get
            {
                return memberDirection;
            }

            set
            {
                memberDirection = value;
            }
        }

        public Vector2 Location
        {
            get
            {
                return memberLocation;
            }

            set
            {
                memberLocation = value;
            }
        }

        /// <summary>
        /// Advances the location by amount along the unit vector (Cos, Sin) of the current
        /// direction; a negative amount moves backwards.
        /// </summary>
        public void Move(float amount)
        {
            float x = (float)Mathematics.Cos(memberDirection) * amount;
            float y = (float)Mathematics.Sin(memberDirection) * amount;
            memberLocation += new Vector2(x, y);
        }

        /// <summary>
        /// Only one snapshot is kept, so each call overwrites the last; Unstore before any Store
        /// restores the default zero values.
        /// </summary>
        public void Store()
        {
            storeDirection = memberDirection;
            storeLocation = memberLocation;
        }

        public void Unstore()
        {
            memberDirection = storeDirection;
            memberLocation = storeLocation;
        }
    }
}
