/*
 * Drives a level-select screen of 60 levels laid out as a 10-by-6 grid. Load clones lock, star and
 * hardcore icons for each cell once. Each Update reads input to move a cursor, refreshes every
 * cell's icons from the saved level data, and fills the details panel for the cell under the
 * cursor. The cursor is held as Row and Column, and LevelIndex is derived from them.
 * SelectedLevelInfo caches the attributes for that index, and Update also refreshes the gamer
 * profile and overall time before handing control to a level or the main menu.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Kitae;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Breeze
{
    /// <summary>
    /// The level select scene: a grid with 60 entries for the levels and
    /// details about the selected level.
    /// </summary>
    public class LevelSelectScene : Scene
    {
        bool setup;

        // Repeat delay handling.
        public int RepeatDelay = 150;
        /// <summary>
        /// Milliseconds gathered since the cursor last moved or the stick was released; a held
        /// stick moves the cursor only once this exceeds RepeatDelay.
        /// </summary>
        public int Repeat;

        /// <summary>
        /// The grid on the screen.
        /// </summary>
        public int Column;
        public int Row;

        // The top left of the entire grid, so that we can adjust it.
        public Vector2 TopLeft;

        /// <summary>
        /// Index whose attributes are cached in set; -1 matches no level, so the first read of
        /// SelectedLevelInfo always loads.
        /// </summary>
        int selectedLevel = -1;
        AttributeSet set;
        string Gamertag;

        /// <summary>
        /// Per-level icon copies, filled in Load in grid order and toggled in Update by level
        /// index.
        /// </summary>
        public List<SpriteActor> Locks = new List<SpriteActor>();
        public List<SpriteActor> Stars = new List<SpriteActor>();
        public List<SpriteActor> Fires = new List<SpriteActor>();

        public override void Load()
        {
            base.Load();
            // The highlight's starting location serves as the grid origin, and every cell position
            // is computed from it.
            TopLeft = this["Overlay"]["Highlight"].Location;

            for (int index = 0; index < 60; index++)
            {
                // Levels map row-major, ten per row: index 23 gives column 3, row 2, so its lock
                // sits at TopLeft + (186, 124) + (15, 9).
                int column = index % 10;
                int row = index / 10;
                // Each cell gets its own deep copy so its visibility can be toggled without
                // affecting the template or other cells.
                SpriteActor actor = Game["LevelSelect"].Actors["IconLock"].DeepCopy() as SpriteActor;
                actor.Location = TopLeft + new Vector2(column * 62, row * 62) + new Vector2(15, 9);
                actor.Alpha = 0.85f;
                this["Details"].Actors.Add(actor);
                Locks.Add(actor);

                actor = Game["LevelSelect"].Actors["IconStar"].DeepCopy() as SpriteActor;
                actor.Location = TopLeft + new Vector2(column * 62, row * 62) + new Vector2(36, 35);
                actor.Alpha = 0.85f;
                this["Details"].Actors.Add(actor);
                Stars.Add(actor);

                actor = Game["LevelSelect"].Actors["Hardcore"].DeepCopy() as SpriteActor;
                actor.Location = TopLeft + new Vector2(column * 62, row * 62) + new Vector2(45, 15);
                actor.Scale = new Vector2(.75f, .75f);
                actor.Alpha = .85f;
                this["Details"].Actors.Add(actor);
                Fires.Add(actor);
            }
        }

        public void SetSelectedLevel(int level)
        {
            // The inverse of LevelIndex; the level is bounded to 0..59 through Mathematics.Clamp
            // before being split into column and row.
            level = Mathematics.Clamp(level, 0, 59);
            Column = level % 10;
            Row = level / 10;
        }

        public int LevelIndex
        {
            get
            {
                // Row-major index: row 2, column 3 gives 23.
                return Row * 10 + Column;
            }
        }

        public AttributeSet SelectedLevelInfo
        {
            get
            {
                // Attributes are fetched from Levels only when the cursor's index differs from the
                // cached one.
                if (selectedLevel != LevelIndex)
                {
                    selectedLevel = LevelIndex;
                    set = (Game as Game).Levels.GetLevelAttributes(selectedLevel);
                }
                return set;
            }
        }

        public override void Start()
        {
            base.Start();
            if (!setup)
            {
                setup = true;
            }
            SoundManager.PlayMusic("Menu", true);
        }

        public override void Stop()
        {
            base.Stop();
        }

        /// <summary>
        /// A changer that checks to see if you're moving the cursor to a valid
        /// position, and if not applies a clamp.
        /// </summary>
        public void ChangeRowColumn(int row, int column)
        {
            Game breeze = Game as Game;
            // Resetting Repeat restarts the hold delay after each move, so a held stick steps
            // about once per RepeatDelay milliseconds.
            Repeat = 0;
            Row = row;
            Column = column;
            Row = Mathematics.Clamp(Row, 0, 5);
            Column = Mathematics.Clamp(Column, 0, 9);
            // The click plays only when clamping left both requested values unchanged, so pushing
            // against a grid edge is silent.
            if (Row == row && Column == column)
            {
                breeze.PlaySound("Click");
            }
        }

        public void SetupGamer(Game breeze)
        {
            try
            {
                if (breeze.HasGamerServices)
                {
                    // Update gamer
                    if (Gamertag == null)
                    {
                        // Once a non-empty gamertag is stored, later calls skip this block, so the
                        // profile and picture are read only once.
                        SignedInGamer s = Gamer.SignedInGamers[breeze.PlayerIndex];
                        if (!String.IsNullOrEmpty(s.Gamertag))
                        {
                            this.Gamertag = s.Gamertag;
                            Parent.Graphics["GamerPicture"].Texture = s.GetProfile().GamerPicture;
                            SetOverallScoreVisibility(true);
                            this["GamertagLayer"]["GamerPicture"].Reference(Game, Parent, this["GamertagLayer"]);
                            // Resets the game's elapsed-time counter so the time spent fetching
                            // the profile is not counted as elapsed game time.
                            Game.ResetElapsedTime();
                        }
                    }
                }
                else
                {
                    SetOverallScoreVisibility(false);
                }
            }
            catch
            {
                // Any failure while reading the gamer hides the overall-score elements instead of
                // letting the exception leave Update.
                SetOverallScoreVisibility(false);
            }
        }

        public void SetOverallScoreVisibility(bool visible)
        {
            this["Details"]["OverallTime"].Visible = visible;
            this["Details"]["OverallTimePlayer"].Visible = visible;
            this["GamertagLayer"]["GamerPicture"].Visible = visible;
        }

        /// <summary>
        /// Display the gamer and the overall time, combining the player's
        /// records with the level totals where there is no record.
        /// </summary>
        public void SetOverallValues(Game breeze)
        {

            // Nothing is written until a gamertag has been read, so the texts keep whatever they
            // held before.
            if (Gamertag != null)
            {
                float totalTime = 0f;
                for (int index = 0; index <= 60; index++)
                {
                    // A positive player record is added; otherwise the level's entry in
                    // Levels.Totals is used instead. For example, a record of 12.5 plus a level
                    // with no record and a total of 20 adds 32.5.
                    if (breeze.Levels.LevelData.Data[index].PlayerRecord > 0f)
                    {
                        totalTime += breeze.Levels.LevelData.Data[index].PlayerRecord;
                    }
                    else
                    {
                        totalTime += breeze.Levels.Totals[index];
                    }
                }
                (this["Details"]["OverallTime"] as TextActor).Text = String.Format("Overall: {0:0.0}s", totalTime);
                (this["Details"]["OverallTimePlayer"] as TextActor).Text = "Player: " + Gamertag;
            }
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            Game breeze = game as Game;
            Pad pad = Pads[breeze.PlayerIndex];
            // Gamer and overall values are refreshed every frame; SetupGamer does profile work
            // only until a gamertag is found.
            SetupGamer(breeze);
            SetOverallValues(breeze);
            int level = LevelIndex;

            // Try to grab level attributes for the selected level.
            AttributeSet info = SelectedLevelInfo; 

            // Look up level data.
            LevelData data = breeze.Levels.LevelData.Data[level];

            // Process input.
            Repeat += (int)gameTime.ElapsedGameTime.TotalMilliseconds;
            // Input is ignored while a scene transition runs, though Repeat still accumulates.
            if (!base.Game.IsTransitionActive)
            {
                // A direction moves on a fresh D-pad, stick or arrow press, or repeats while the
                // stick is held past RepeatDelay; the else-if chain allows one move per frame,
                // checked right, left, up, then down.
                if (pad.DPadRightPressed || pad.LeftThumbStickRightPressed || Keyboard.IsKeyPressed(Keys.Right) || (Repeat > RepeatDelay && pad.LeftThumbStickRightHeld))
                {
                    ChangeRowColumn(Row, Column + 1);
                }
                else if (pad.DPadLeftPressed || pad.LeftThumbStickLeftPressed || Keyboard.IsKeyPressed(Keys.Left) || (Repeat > RepeatDelay && pad.LeftThumbStickLeftHeld))
                {
                    ChangeRowColumn(Row, Column - 1);
                }
                else if (pad.DPadUpPressed || pad.LeftThumbStickUpPressed || Keyboard.IsKeyPressed(Keys.Up) || (Repeat > RepeatDelay && pad.LeftThumbStickUpHeld))
                {
                    ChangeRowColumn(Row - 1, Column);
                }
                else if (pad.DPadDownPressed || pad.LeftThumbStickDownPressed || Keyboard.IsKeyPressed(Keys.Down) || (Repeat > RepeatDelay && pad.LeftThumbStickDownHeld))
                {
                    ChangeRowColumn(Row + 1, Column);
                }
                else if (pad.APressed || pad.RightTrigger > 0.2f || Keyboard.IsKeyPressed(Keys.Enter))
                {
                    // Confirming a locked level does nothing and plays no sound.
                    if (!data.Locked)
                    {
                        breeze.PlaySound("Pop");
                        pad.Flush();
                        breeze.Levels.GotoLevel(level, this);
                        // Returning right after changing scene skips this frame's icon and detail
                        // refresh.
                        return;
                    }
                }
                else if (pad.BPressed || Keyboard.IsKeyPressed(Keys.B))
                {
                    breeze.PlaySound("Pop");
                    breeze.GotoMainMenu(this);
                    return;
                }
                else if (!pad.LeftThumbStickRightHeld && !pad.LeftThumbStickUpHeld && !pad.LeftThumbStickDownHeld && !pad.LeftThumbStickLeftHeld)
                {
                    // Repeat drops to zero only when no stick direction is held, so a new hold
                    // again waits the full delay.
                    Repeat = 0;
                }
            }

            // Every cell's icons follow the current data: the lock if locked, the star if
            // HasBeatenWellaTo, and the fire if HardData marks it beaten on hardcore.
            for (int index = 0; index < 60; index++)
            {
                data = breeze.Levels.LevelData.Data[index];
                Locks[index].Visible = data.Locked;
                Stars[index].Visible = data.HasBeatenWellaTo;
                Fires[index].Visible = breeze.Levels.HardData.Data[index].BeatenOnHardcore;
            }

            // Update details.
            data = breeze.Levels.LevelData.Data[level];
            this["Details"]["DesignLock"].Visible = data.Locked;
            this["Details"]["Star"].Visible = (data.HasBeatenWellaTo);

            // A record of exactly zero is shown as dashes rather than a time.
            if (data.PlayerRecord == 0.0f)
            {
                (this["Details"]["Record"] as TextActor).Text = String.Format("Your Record: ----");
            }
            else
            {
                (this["Details"]["Record"] as TextActor).Text = String.Format("Your Record: {0:0.0}s", data.PlayerRecord);
            }

            (this["Details"]["NullRecord"] as TextActor).Text = String.Format("WellaTo Record: {0:0.0}s", data.WellaToRecord);

            TextActor actor = this["Details"]["Locked"] as TextActor;
            // The label's text and colour both follow the lock state of the selected level.
            if (data.Locked)
            {
                actor.Color = new Color(250, 176, 174, 255);
                actor.Text = "Locked";
            }
            else
            {
                actor.Color = new Color(182, 255, 168, 255);
                actor.Text = "Unlocked";
            }
            (this["Details"]["LevelName"] as TextActor).Text = info["Name"];

            SpriteActor level_design = this["Details"]["LevelDesign"] as SpriteActor;
            string design = info.Get<string>("Design", "");

            // The Design attribute holds a graphic name and a frame index separated by a comma;
            // the first piece names the graphic and the second is parsed as the frame.
            string[] pieces = design.Split(',');
            level_design.GraphicName = pieces[0];
            level_design.FrameIndex = Int32.Parse(pieces[1]);

            // The highlight moves 62 pixels per cell from TopLeft, and the flower follows it
            // offset by 3 pixels on each axis.
            this["Overlay"]["Highlight"].Location = TopLeft + new Vector2(Column * 62, Row * 62);
            this["Overlay"]["Flower"].Location = this["Overlay"]["Highlight"].Location + new Vector2(3, 3);
            (this["Details"]["Difficulty"] as TextActor).Text = "Difficulty: " + info["Difficulty"];

            // Perhaps show the player that they can claim the full game but being a trial user.
            if (breeze.IsTrial)
            {
                // The loop walks all level data, but the index < 5 test counts only the first five
                // levels that are unlocked with a positive record; all five qualifying activates
                // the note, while a full-version game deactivates it.
                int index = 0;
                int count = 0;
                foreach (LevelData d in breeze.Levels.LevelData.Data)
                {
                    if (index < 5 && !breeze.Levels.LevelData.Data[index].Locked && breeze.Levels.LevelData.Data[index].PlayerRecord > 0.0f)
                    {
                        count++;
                    }
                    index++;
                }
                if (count == 5)
                {
                    this["Details"]["TrialNote"].Activate();
                }
            }
            else
            {
                this["Details"]["TrialNote"].Deactivate();
            }
        }
    }
}
