/*
 * Shows the menu after the player dies. Start fades in the first layer and sets the heading to a
 * random line from texts, or to a fixed out-of-time message when TimeOut is set. Update then moves
 * an arrow over three options and acts on the chosen one. Load must run before Update, because
 * Update positions the arrow from the location Load cached. Choosing retry, level select or main
 * menu hands control to the active level or to Game, and then the scene deactivates itself.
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
    public class DeathScene : Scene
    {
        /// <summary>
        /// Selected menu row, kept within 0 to totalOptions-1. Start resets it to 0, so each death
        /// begins on the option that re-activates the current level.
        /// </summary>
        private int option;
        private int totalOptions=3;
        private string[] texts = new string[] {
        "You Fluffed It!",
        "Yikes!",
        "One Dead Flower!",
        "FAIL!",
        "Doh!",
        "Nevermind, Ay?",
        "SPLAT!",
        "Be Brave!",
        "Persistence...",
        "Abort, Abort!",
        "NooOOoooOOOooo!",
        "Poor Flower",
        "You Deaded!",
        "Careful Now",
        "Another Try?",
        "Too Difficult?",
        "You Bombed!",
        "Chalk One Up",
        "!!Reverse Win!!",
        "You Flopped!",
        "BANG!",
        "Fruitless",
        "Minus One Flower",
        "Annihilated!",
        "Life Extinquished",
        "Mashed Flower",
        "You Killed It!",
        "Squish! Squish!",
        "Wrecked!",
        "Flower, Expunged!",
        "Petal-less!",
        "Go On, Try Again"};
        private SpriteActor arrow;
        private Vector2 arrowLocation;

        /// <summary>
        /// Set to true if the player failed the level due to being out of time
        /// </summary>
        public bool TimeOut;

        public override void Load()
        {
            base.Load();
            // Caches the arrow and its designed position. Update adds a per-option offset to this
            // base instead of moving the arrow step by step.
            arrow = this["Death"]["Arrow"] as SpriteActor;
            arrowLocation = arrow.Location;
        }

        public override void Start()
        {
            base.Start();
            // Fades in layer 0 over 1.5 s, and Update reads no input until this fade ends.
            // Random.Next's upper bound is exclusive, so any of the 32 texts entries can be
            // picked. The heading is then re-centred on its hot spot and pivot because its length
            // changes.
            this[0].FadeIn(InterpolationMethod.EaseOutLinear, TimeSpan.FromSeconds(1.5));

            // Show a dedicated message if the death was caused by running out of time
            if (TimeOut)
                (this["Death"]["Death"] as TextActor).Text = "Out of Time!";
            else
                (this["Death"]["Death"] as TextActor).Text = texts[Kitae.Mathematics.Random.Next(0, texts.Length)];

            (this["Death"]["Death"] as TextActor).SetHotSpot(HandlePosition.Center);
            (this["Death"]["Death"] as TextActor).SetPivotPoint(HandlePosition.Center);
            option = 0;
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);
            // The arrow sits 34 pixels lower per option, so option 2 puts it 68 below its base.
            // This runs before the fade check, so the arrow follows the option even while fading.
            arrow.Location = arrowLocation + new Vector2(0f, option * 34f);

            if (this[0].IsFading)
                return;

            var G = game as Game;
            var pad = Pads[G.PlayerIndex];

            // Down is tested first, so if down and up both register in one frame only down is
            // handled. The move is clamped so option never leaves 0..2, and the click only sounds
            // when the option actually changes.
            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Keys.Down))
            {
                if (option<totalOptions-1)
                {
                    G.PlaySound("Click");
                    option++;
                }
            }
            else if (pad.LeftThumbStickUpPressed || pad.DPadUpPressed || Keyboard.IsKeyPressed(Keys.Up))
            {
                if (option > 0)
                {
                    G.PlaySound("Click");
                    option--;
                }
            }

            if (pad.APressed || Keyboard.IsKeyPressed(Keys.Enter))
            {
                // The pad is flushed before acting on the choice, so this confirming press is
                // consumed here.
                pad.Flush();
                G.PlaySound("Pop");

                // 0 re-activates the current level, 1 opens level select and 2 the main menu. The
                // default branch returns, so an out-of-range option skips Deactivate.
                switch (option)
                {
                    case 0: G.Levels.ActiveLevel.Activate(); 
                            break;
                    case 1: G.GotoLevelSelect(G.Levels.ActiveLevel); 
                            break;
                    case 2: G.GotoMainMenu(G.Levels.ActiveLevel); 
                            break;
                    default: return;
                }
                Deactivate();
            }
        }
    }
}
