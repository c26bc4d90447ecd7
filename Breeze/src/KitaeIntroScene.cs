/*
 * Plays the intro logo, flickering the glow and text and spawning sparks at random points on the
 * logo's collision geometry at random intervals. After 7.5 seconds, or when A is pressed on any
 * pad, it starts the radial blur transition to the main menu. When that transition completes, the
 * handler unhooks itself, marks the scene done and stops it, which removes the KitaeIntro module.
 */
using System;
using System.Collections.Generic;
using Kitae;
using Kitae.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Kitae.Controllers;

namespace Breeze
{
    public class KitaeIntroScene : Scene
    {
        SpriteActor glow;
        SpriteActor text;
        GeometricCollisionPrimitiveGroup logoGeom;
        List<FireFly> fireFlies = new List<FireFly>();
        TimeSpan transitionOutTime = TimeSpan.FromSeconds(2.8);
        /// <summary>
        /// Milliseconds until the next spark, drawn again from 1500 to 4000 after each spark.
        /// </summary>
        int sparkTimerWait = Kitae.Mathematics.Random.Next(1500, 4000);

        public override void Load()
        {
            glow = this["GlowLayer"]["NightWallGlow"] as SpriteActor;
            text = this["LogoText"]["NightWallLogo"] as SpriteActor;
        }

        int fireFlySpawnTimer = 0;
        int waitTimer = 0;
        public override void Start()
        {
            waitTimer = 0;
            transitioning = false;
            Visible = true;
            Enabled = true;
            // Built from the logo's first frame geometry, which spark positions are picked from.
            logoGeom = new GeometricCollisionPrimitiveGroup(text.Graphic.Frames[0].Geometry);
        }
        public override void Stop()
        {
            Enabled = false;
            Visible = false;
            Game.Modules["KitaeIntro"].Remove();
        }

        bool done = false;
        int sparkTimer = 0;
        bool transitioning = false;
        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            var mygame = Game;
            
            // Once done is set, updates do nothing.
            if (!Enabled || done)
                return;

            foreach (var pad in Pads)
            {
                if (pad.APressed)
                {
                    pad.Flush();
                    TransitionOut();
                }
            }

            waitTimer += (int) gameTime.ElapsedGameTime.TotalMilliseconds;
            // The transitioning flag keeps the timer from starting the transition more than once.
            if (waitTimer > 7500 && !transitioning)
            {
                transitioning = true;
                TransitionOut();
            }
            
            sparkTimer += (int) gameTime.ElapsedGameTime.TotalMilliseconds;

            if (sparkTimer > sparkTimerWait && !Game.IsTransitionActive)
            {
                sparkTimerWait = Mathematics.Random.Next(1500, 4000);
                sparkTimer = 0;

                // Dims both logo sprites and resets their first controller, which must implement
                // IResettable for this to work.
                glow.Alpha = text.Alpha = 0.6f;

                ((glow.Controllers[0] as IResettable)).Reset();
                ((text.Controllers[0] as IResettable)).Reset();

                for (int i = 0; i < Mathematics.Random.Next(1, 3); i++)
                {
                    Vector2 location = logoGeom.PickRandomTransformedVector2();
                
                    // Each spark is a deep copy of the module's Spark emitter placed in the
                    // FireFlies layer, offset by the logo's location, and given a TimeToLive of
                    // 1000.
                    var emitter = Game.Modules["KitaeIntro"].Actors["Spark"].DeepCopy(true, game.Modules["KitaeIntro"].Scenes["KitaeIntro"]["FireFlies"]) as EmitterActor;
                    emitter.AutoStart = true;
                    emitter.Location = location + text.Location;
                    emitter.Start();
                    emitter.TimeToLive = 1000;
                }

                // The second argument is randomized between -0.1 and 0.1 so each zap sounds a
                // little different.
                Game.Modules["KitaeIntro"].Sounds["Electric"].Play(0.4f, Kitae.Mathematics.RandomFloat(-0.1f, 0.1f), 0);
            }

            fireFlySpawnTimer += (int) gameTime.ElapsedGameTime.TotalMilliseconds;

            if (fireFlySpawnTimer > 20000)
            {
                fireFlySpawnTimer = 0; 
            }
            // Iterates a copy because fireflies whose Update returns true are removed from the
            // list during the loop.
            var firefliesList = new List<FireFly>(fireFlies);
            foreach (var firefly in firefliesList)
            {
                if (firefly.Update())
                    fireFlies.Remove(firefly);
            }
        }

        private void Game_TransitionComplete(object sender, EventArgs e)
        {
            done = true;
            Game.TransitionComplete -= Game_TransitionComplete;
            Stop();
        }

        /// <summary>
        /// The main menu is started before the transition targets it; the IsTransitionActive check
        /// stops repeated presses from starting more transitions or adding more handlers.
        /// </summary>
        public void TransitionOut()
        {
            var mygame = Game as Game;
            if (!Game.IsTransitionActive)
            {
                mygame.MainMenu.Start();
                Game.StartTransition(this, mygame.MainMenu, transitionOutTime, InterpolationMethod.Linear, mygame.Transitions[1], mygame.Buffer);
                Game.TransitionComplete += Game_TransitionComplete;
            }
        }
    }
}
