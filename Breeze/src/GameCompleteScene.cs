/*
 * Shows the game complete screen with menu music and, once any transition has ended, returns to
 * the main menu on A, Start, B or Enter. GotoCredits is set before GotoMainMenu activates the
 * menu, so the menu sees the flag as it starts.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Kitae;
using Breeze.Properties;

namespace Breeze
{
    public class GameCompleteScene : Scene
    {
        public override void Load()
        {
            base.Load();
        }

        public override void Start()
        {
            base.Start();
            SoundManager.PlayMusic("Menu", true);
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            if (Game.IsTransitionActive)
                return;

            var mygame = game as Game;
            var pad = Pads[mygame.PlayerIndex];
            if (pad.APressed || pad.StartPressed || pad.BPressed || Keyboard.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Enter))
            {
                // Flushing the pad stops the same press from also being read by the main menu.
                pad.Flush();
                mygame.MainMenu.GotoCredits = true;
                mygame.GotoMainMenu(this);
            }
        }
    }
}
