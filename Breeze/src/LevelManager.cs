/*
 * Tracks which level scene is active and moves between levels. Each level lives in its own module
 * named from its zero-based index; it is loaded on demand, sent to the back of the module list,
 * and its first scene is activated, with a screen transition when a source scene is given. The
 * GotoLevel methods set ActiveLevel and LevelIndex together, and TerminateActiveLevel clears them.
 * GotoNextLevel decides what follows a level, covering the secret level, the game-complete scene
 * and the trial cut-off. Saving runs on a new thread and writes both LevelData and HardData, which
 * must be assigned beforehand.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Kitae;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;

namespace Breeze
{
    public class LevelManager
    {
        private Game game;
        public BaseScene ActiveLevel;
        public int LevelIndex;
        public LevelDataCollection LevelData;
        public HardcoreDataCollection HardData;
        /// <summary>
        /// Filled with 61 values in the constructor, the same count as the level slots.
        /// </summary>
        public List<float> Totals = new List<float>();

        public LevelManager(Game game)
        {
            this.game = game;
            Totals.Add(30);
            Totals.Add(40);
            Totals.Add(100);
            Totals.Add(80);
            Totals.Add(75);
            Totals.Add(60);
            Totals.Add(100);
            Totals.Add(100);

            Totals.Add(85);
            Totals.Add(30);
            Totals.Add(30);
            Totals.Add(100);
            Totals.Add(40);
            Totals.Add(50);
            Totals.Add(100);

            Totals.Add(80);
            Totals.Add(140);
            Totals.Add(52);
            Totals.Add(35);
            Totals.Add(68);
            Totals.Add(40);
            Totals.Add(50);

            Totals.Add(130);
            Totals.Add(26);
            Totals.Add(90);
            Totals.Add(140);
            Totals.Add(25);
            Totals.Add(30);
            Totals.Add(120);

            Totals.Add(80);
            Totals.Add(110);
            Totals.Add(85);
            Totals.Add(10);
            Totals.Add(60);
            Totals.Add(150);
            Totals.Add(60);

            Totals.Add(100);
            Totals.Add(255);
            Totals.Add(100);
            Totals.Add(210);
            Totals.Add(110);
            Totals.Add(110);
            Totals.Add(200);

            Totals.Add(30);
            Totals.Add(100);
            Totals.Add(90);
            Totals.Add(80);
            Totals.Add(34);
            Totals.Add(60);
            Totals.Add(70);

            Totals.Add(60);
            Totals.Add(50);
            Totals.Add(100);
            Totals.Add(80);
            Totals.Add(80);
            Totals.Add(210);
            Totals.Add(80);

            Totals.Add(140);
            Totals.Add(215);
            Totals.Add(165);
            Totals.Add(200);
        }

        /// <summary>
        /// Does nothing when no level is active. Otherwise it deactivates the level and resets
        /// LevelIndex to 0, the same index as the first level.
        /// </summary>
        public void TerminateActiveLevel()
        {
            if (ActiveLevel != null)
            {
                ActiveLevel.Deactivate();
                ActiveLevel = null;
                LevelIndex = 0;
            }
        }

        public BaseScene LoadLevel(int index)
        {
            // Index 0 loads module Level01 and index 60 loads Level61, because PadLeft only adds a
            // zero to one-digit numbers.
            var module = game.Modules.Load("Level"+(index+1).ToString().PadLeft(2, '0'));
            game.Modules.SendToBack(module);
            return module.Scenes[0] as BaseScene;
        }

        public void UnloadLevel(BaseScene level)
        {
            var module = level.Parent;
            game.Modules.Unload(module.Name);
        }

        public AttributeSet GetLevelAttributes(int level)
        {
            // Reads a level's scene attributes by module name without going through GotoLevel, so
            // ActiveLevel and LevelIndex are unchanged.
            var module = game.Modules.Load("Level" + (level + 1).ToString().PadLeft(2, '0'),false,false,false,false);
            return module.Scenes[0].Attributes;
        }

        public bool AreAllLevelsBeatenWellaTo()
        {
            // Without data the answer is false. An empty list returns true, since no entry fails
            // the check.
            if (LevelData == null || LevelData.Data == null)
                return false;

            for (int i = 0; i < LevelData.Data.Count; i++)
            {
                if (!LevelData.Data[i].HasBeatenWellaTo)
                    return false;
            }

            return true;
        }

        public void GotoLevel(int level)
        {
            ActiveLevel = LoadLevel(level);
            LevelIndex = level;
            ActiveLevel.Activate();
        }

        public void GotoLevel(int level,Scene fromScene)
        {
            ActiveLevel = LoadLevel(level);
            LevelIndex = level;
            ActiveLevel.Activate();
            // The level is activated before the transition from fromScene starts.
            game.StartTransition(fromScene, ActiveLevel, TimeSpan.FromSeconds(1), InterpolationMethod.EaseOutLinear, game.Transitions[1], game.Buffer);
        }

        public void GotoSecretLevel(Scene fromScene)
        {
            ActiveLevel = LoadLevel(60);
            LevelIndex = 60;
            ActiveLevel.Activate();
            // Index 60 is the secret level, and it uses the wave transition over 5 seconds instead
            // of the usual 1.
            game.StartTransition(fromScene, ActiveLevel, TimeSpan.FromSeconds(5), InterpolationMethod.EaseOutLinear, game.WaveTransition, game.Buffer);
        }

        public void SaveLevelData()
        {
            // Saving runs on a separate thread that reads the data lists while the caller
            // continues, and nothing waits for it to finish.
            Thread T = new Thread(new ThreadStart(SaveThreadStart));
            T.Start();
        }
        
        public void SaveThreadStart()
        {
            // Trial games never write save data.
            if (!game.IsTrial)
            {
                LevelData.Save(game.Store);
                HardData.Save(game.Store);
            }
        }

        public void GotoNextLevel()
        {
            int n = LevelIndex + 1;

            // Order matters. 61, after the secret level at index 60, goes to level 42, and 60,
            // after level 59, shows game complete; both are checked before the trial rule. In a
            // trial, finishing level 4 gives n=5 and sends the player to the purchase screen
            // through the main menu.
            if (n == 61)
            {
                GotoLevel(42, ActiveLevel);
                return;
            }

            // if it's the final level, show game complete
            if (n == 60)
            {
                game.GotoGameComplete(ActiveLevel);
                return;
            }
            
            // if it's the trial, go to purchase scene
            if (game.IsTrial && n>4)
            {
                game.MainMenu.GotoPurchase = true;
                game.GotoMainMenu(ActiveLevel);
                return;
            }
            
            // otherwise go to next level
            GotoLevel(n, ActiveLevel);
        }
    }
}
