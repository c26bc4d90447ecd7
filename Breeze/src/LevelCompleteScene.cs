/*
 * Shows the menu after a level is finished. Start fades in layer 0 and picks the option text.
 * Update refreshes the record texts, star and message from the active level data each frame, using
 * LevelTime, BeatenRecord and FirstComplete, and then moves an arrow over four options. Update
 * stops early while a game transition runs, and reads no input while layer 0 fades.
 */
using System;
using Kitae;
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
    public class LevelCompleteScene : Scene
    {
        /// <summary>
        /// Selected row, kept within 0..3 by Update: next level, retry, level select, main menu.
        /// </summary>
        private int option;
        private int totalOptions=4;
        private SpriteActor arrow;
        private SpriteActor star;
        private TextActor note;
        private TextActor record;
        private TextActor wellaToRecord;
        private Vector2 arrowLocation;

        public float LevelTime;
        public bool BeatenRecord;
        public bool FirstComplete;

        public override void Load()
        {
            base.Load();
            arrow = this["Win"]["Arrow"] as SpriteActor;
            note = this["Win"]["Note"] as TextActor;
            record = this["Win"]["Record"] as TextActor;
            wellaToRecord = this["Win"]["WellaToRecord"] as TextActor;
            star = this["Win"]["StarIcon"] as SpriteActor;
            arrowLocation = arrow.Location;
        }

        public override void Start()
        {
            base.Start();
            this[0].FadeIn(InterpolationMethod.EaseOutLinear, TimeSpan.FromSeconds(1.5));
            var T=this["Win"]["Options"] as TextActor;

            // GotoNextLevel sends index 60 to the game-complete scene, so level 59 uses the
            // FinaleText attribute instead of Text.
            T.Text= (Game as Game).Levels.LevelIndex==59?T.Attributes["FinaleText"]:T.Attributes["Text"];
            option = 0;
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);
            // 34 pixels per row, so option 3 sits 102 below the cached base.
            arrow.Location = arrowLocation + new Vector2(0f, option * 34f);

            if (Game.IsTransitionActive)
                return;

            var G = game as Game;
            var pad = Pads[G.PlayerIndex];
            var data = G.ActiveLevelData;

            // The texts below are rebuilt every frame from the active level data, so they show
            // record changes made after Start.
            star.Visible = data.HasBeatenWellaTo;

            // In Easy mode a record of 0 shows dashes. Other modes print the value, including 0.0.
            if (G.GameMode == GameMode.Easy&& data.PlayerRecord == 0)
                record.Text = "Your Record: ----";
            else
                record.Text = string.Format("Your Record: {0:0.0}s", data.PlayerRecord);

            wellaToRecord.Text = string.Format("WellaTo Record: {0:0.0}s", data.WellaToRecord);

            // display message
            if (G.GameMode!=GameMode.Easy)
            {
                // The WellaTo message takes priority over the personal-record one, and a personal
                // best on a first completion falls through to the plain completion text. For
                // example, LevelTime 2.5 against a WellaTo record of 2.6 shows the first message
                // whatever BeatenRecord is.
                if (LevelTime < data.WellaToRecord)
                    note.Text = "You've beaten the WellaTo record!";
                else if (BeatenRecord && !FirstComplete)
                    note.Text = "You've beaten your previous record!";
                else
                    note.Text = "You've completed the level!";
            }
            else
                note.Text = "Level Complete - New scores not saved in Easy Mode!";

            // Re-centres the note after its text changes, since the messages differ in length.
            note.Center(0f, 0f, 1280, 0f, true, false);

            if (this[0].IsFading)
                return;

            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Keys.Down))
            {
                if (option < totalOptions - 1)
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
                pad.Flush();
                G.PlaySound("Pop");
                
                // Options 2 and 3 also disable the active level after starting the move away; 0
                // and 1 leave Enabled untouched. Every case ends with Deactivate.
                switch (option)
                {
                    case 0: G.Levels.GotoNextLevel();
                            Deactivate();
                            break;
                    case 1: G.Levels.ActiveLevel.Activate();
                            Deactivate();
                            break;
                    case 2: G.GotoLevelSelect(G.Levels.ActiveLevel);
                            G.Levels.ActiveLevel.Enabled = false;
                            Deactivate();
                            break;
                    case 3: G.GotoMainMenu(G.Levels.ActiveLevel);
                            G.Levels.ActiveLevel.Enabled = false;
                            Deactivate();
                            break;
                }
            }
        }
    }
}
