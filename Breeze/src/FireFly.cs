/*
 * Drives one drifting sprite, copied from the intro module's FireFly actor into its FireFlies
 * layer. The constructor places it just off the left or right screen edge and starts a random
 * timer, and each Update call nudges it with pushes. Most timed pushes go in a random direction,
 * but some are aimed around a point at mid-width and one third of screen height, which keeps the
 * sprites near it. Update always returns false.
 */
using System;
using Kitae;
using Kitae.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Breeze
{
    public class FireFly
    {
        private Vector2 centre;
        private Game game;
        private SpriteActor sprite;
        private SpriteActor logo;
        private MiniTimer timer = new MiniTimer();
        /// <summary>
        /// Bounds for the random timer interval. Random.Next excludes the upper bound, so intervals
        /// run from 200 to 599.
        /// </summary>
        private int minInterval = 200;
        private int maxInterval = 600;
        private float minForce = 1f;
        private float maxForce = 4f;

        public FireFly(Game game)
        {
            // Point the sprite is steered toward; for a 1280x720 screen it is (640, 240).
            centre = new Vector2(game.Project.ScreenResolution.Width / 2, game.Project.ScreenResolution.Height / 3);
            sprite = game.Modules["KitaeIntro"].Actors["FireFly"].DeepCopy(true, game.Modules["KitaeIntro"].Scenes["KitaeIntro"]["FireFlies"]) as SpriteActor;
            sprite.Alpha = 0.25f;
            sprite.TerminalVelocity = new Vector2(2f, 2f); ;
            logo = game.Modules["KitaeIntro"].Scenes["KitaeIntro"]["LogoText"]["PelraNexLogo"] as SpriteActor;
            // Even coin toss: 0 spawns 100 pixels left of the screen, 1 spawns 100 pixels past its
            // right edge, at a random height from 0 to 399.
            if (Mathematics.Random.Next(0, 2) == 0)
                sprite.Location = new Vector2(-100f, Mathematics.Random.Next(0, 400));
            else
                sprite.Location = new Vector2(game.Project.ScreenResolution.Width * 1f + 100, Mathematics.Random.Next(0, 400));
            this.game = game;
            ResetTimer();
        }

        public void ResetTimer()
        {
            timer.Enabled = true;
            timer.Interval = Mathematics.Random.Next(minInterval, maxInterval);
            timer.Reset();
        }

        public bool Update()
        {
            // centre the fireflies when they leave
            if (sprite.Location.Y > 500f)
            {
                // Below y 500 the sprite is pushed toward the centre point on every call, not only
                // on timer ticks.
                float dir = Kitae.Mathematics.DegreesBetweenPointsEastClockwise(sprite.Location, centre);
                sprite.Push(dir, Mathematics.RandomFloat(minForce, maxForce));
            }

            if (timer.IntervalReached)
            {
                ResetTimer();
                float min = 0f;
                float max = 360f;
                // One time in three, or always when below y 500, the push direction is limited to
                // 30 degrees either side of the direction to the centre. For a direction of 90
                // that gives 60 to 120.
                if (Kitae.Mathematics.Random.Next(0, 3) == 0 || sprite.Location.Y > 500f)
                {
                    min = max = Kitae.Mathematics.DegreesBetweenPoints(sprite.Location, centre);
                    min -= 30f;
                    max += 30f;
                }
                sprite.Push(Mathematics.RandomFloat(min, max), Mathematics.RandomFloat(minForce, maxForce));
            }

            return false;
        }
    }
}
