/*
 * Runs the pause menu of four choices, pausing the HUD clock while it is shown and restarting it
 * when it stops. Up and down move a selection arrow within 0 to 3, clicking only when it moves,
 * and A or Enter acts on the selected choice. Input is ignored while the first layer is fading in.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Kitae;

namespace Breeze
{
    public class PauseScene : Scene
    {
        int totalOptions = 4;
        int option = 0;

        SpriteActor arrow;
        Vector2 arrowLocation;

        public override void Load()
        {
            base.Load();
            arrow = this["PauseMenu"]["Arrow"] as SpriteActor;
            arrowLocation = arrow.Location;
        }

        public override void Start()
        {
            base.Start();
            this[0].FadeIn(InterpolationMethod.Linear, TimeSpan.FromSeconds(0.5));
            ((Game.Modules["Levels"].Scenes["HUD"]) as HudScene).StopTiming();
            // Each pause opens with the first choice selected.
            option = 0;
        }

        public override void Stop()
        {
            base.Stop();
            ((Game.Modules["Levels"].Scenes["HUD"]) as HudScene).StartTiming();
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            var mygame = game as Game;
            var pad = Pads[mygame.PlayerIndex];
            // The arrow sits 34 units lower per choice, so choice 3 is 102 below its loaded
            // position.
            arrow.Location = arrowLocation + new Vector2(0, option * 34);

            if (this[0].IsFading)
                return;

            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down))
            {
                if (option < totalOptions - 1)
                {
                    mygame.PlaySound("Click");
                    option++;
                }
            }
            else if (pad.LeftThumbStickUpPressed || pad.DPadUpPressed || Keyboard.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up))
            {
                if (option > 0)
                {
                    mygame.PlaySound("Click");
                    option--;
                }
            }

            if (pad.APressed || Keyboard.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Enter))
            {
                pad.Flush();
                mygame.PlaySound("Pop");
                switch (option)
                {
                    // Resumes by re-enabling the level before closing the menu.
                    case 0:
                        mygame.Levels.ActiveLevel.Enabled = true;
                        this.Deactivate();
                        break;
                    // Closes the menu and disables the level, then activates it again.
                    case 1:
                        this.Deactivate();
                        mygame.Levels.ActiveLevel.Enabled = false;
                        mygame.Levels.ActiveLevel.Activate();
                        break;
                    // Options 2 and 3 start the transition from the level to the target screen,
                    // then disable the level and close the menu.
                    case 2:
                        mygame.GotoLevelSelect(mygame.Levels.ActiveLevel);
                        mygame.Levels.ActiveLevel.Enabled = false;
                        this.Deactivate();
                        break;
                    case 3:
                        mygame.GotoMainMenu(mygame.Levels.ActiveLevel);
                        mygame.Levels.ActiveLevel.Enabled = false;
                        this.Deactivate();
                        break;
                }
            }
        }
    }
}
