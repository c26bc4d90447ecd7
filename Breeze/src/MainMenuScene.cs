/*
 * Runs the game's main menu scene: a press-start prompt, the main menu and its sub-screens
 * (difficulty, options, instructions, credits, purchase/quit), all over a background where planes
 * or shooting stars fly past. Load caches the arrow positions and builds the scrolling credits
 * from a text resource. Start resets the layers and picks the screen to open on. Update refreshes
 * the day/night and trial visuals every frame; once no transition or layer fade is running, it
 * scrolls the credits, times plane spawns and sends input to the handler for the current screen.
 * Screen handlers change screens only through FadeLayerOut and FadeLayerIn, and FadeLayerIn is
 * what sets the current screen.
 */
using System;
using System.Linq;
using Kitae;
using Kitae.Cameras;
using Kitae.Resources;
using Kitae.Collision;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Kitae.Controllers;
using Breeze.Properties;
using System.IO;

namespace Breeze
{
    public class MainMenuScene : Scene
    {
        /// <summary>
        /// The current value picks which handler Update calls. Each value except MainMenu uses one
        /// layer, and MainMenu uses the MenuItems and TitleGlow layers.
        /// </summary>
        public enum MenuScreen { PressStart, MainMenu, Options, Instructions1, Instructions2, Credits, PurchaseQuitScreen, SelectDifficulty };

        #region fields
        /// <summary>
        /// Recomputed every update from level progress, so this initial value only matters before
        /// the first update. It chooses the night backgrounds and shooting stars instead of planes.
        /// </summary>
        bool nightMode = true;
        /// <summary>
        /// When true, B on the purchase screen exits the game and the QuitText label reads "Quit".
        /// When false, B returns to the main menu and the label reads "Back".
        /// </summary>
        bool purchaseShouldAllowQuit = false;
        /// <summary>
        /// Main menu rows run from 0 to 5. Row 4, the purchase entry, is skipped when the game is
        /// not a trial.
        /// </summary>
        int totalOptions = 6;
        int totalOptionMenuOptions = 3;
        int totalDifficultyOptions = 3;
        /// <summary>
        /// Duration of every layer fade-in and fade-out. Input and timers are held until all fades
        /// end.
        /// </summary>
        TimeSpan fadeTime = TimeSpan.FromSeconds(.5f);
        /// <summary>
        /// Time accumulated since the last plane spawn, compared against planeEvery.
        /// </summary>
        TimeSpan planeCount = TimeSpan.Zero;
        TimeSpan planeEvery = TimeSpan.FromSeconds(60);
        MenuScreen screen;
        int option = 0;
        /// <summary>
        /// Set once a controller or Enter passes the press-start screen. After that, Start goes
        /// straight to a menu and no longer hooks fade handlers.
        /// </summary>
        bool hasHitStart = false;
        /// <summary>
        /// SpawnPlane does nothing until the press-start screen has been passed.
        /// </summary>
        bool canSpawnPlanes = false;
        int optionMenuOption = 0;
        int difficultyOption = 0;
        /// <summary>
        /// Working copy of the options being edited. Changes are applied live but only replace
        /// breeze.Options when the player confirms.
        /// </summary>
        OptionsData tempOptionsData;

        SpriteActor arrow;
        SpriteActor optionsArrow;
        SpriteActor difficultyArrow;
        /// <summary>
        /// Arrow positions for row 0, read at load time. Each handler offsets from these by the
        /// selected row times a fixed spacing.
        /// </summary>
        Vector2 arrowLocation;
        Vector2 optionsArrowLocation;
        Vector2 difficultyArrowLocation;
        Layer credits;

        /// <summary>
        /// Bottom edge of the last credit line in layer coordinates. The scroll wraps once the
        /// offset passes this value.
        /// </summary>
        float creditsBottomY;
        #endregion

        /// <summary>
        /// Set from outside before Start to open the scene directly on the credits or purchase
        /// screen. Each flag is cleared once used.
        /// </summary>
        public bool GotoCredits = false, GotoPurchase = false;

        #region Scene Members

        public override void Load()
        {
            base.Load();
            #region main menu
            // The three arrow sprites are looked up by layer and actor name, so these layers and
            // actors must exist in the scene content.
            arrow = this["MenuItems"]["Arrow"] as SpriteActor;
            optionsArrow = this["Options"]["Arrow"] as SpriteActor;
            difficultyArrow = this["SelectDifficulty"]["Arrow"] as SpriteActor;
            arrowLocation = arrow.Location;
            optionsArrowLocation = optionsArrow.Location;
            difficultyArrowLocation = difficultyArrow.Location;
            #endregion

            #region credits
            credits = this["Credits"];
            // Layout cursor for the next credit line. It starts at 700, just above the bottom of
            // the 1280x720 area the lines are centred in.
            float i = 700;
            StringReader stringReader = new StringReader(Resources.Credits);
            TextActor creditActor = null;
            // Each line of the credits resource becomes one text actor. A leading "!" makes a
            // large light-green heading, a leading "*" a small light-blue line, and anything else
            // a small line in the default colour.
            while (stringReader.Peek() > -1)
            {
                string value = stringReader.ReadLine();
                creditActor = null;
                if (value.StartsWith("!"))
                {
                    creditActor = TextActor.Create(value.TrimStart('!'), "@MiscGraphics\\LindseyLarge", credits);
                    creditActor.Color = Color.LightGreen;
                }
                else if (value.StartsWith("*"))
                {
                    creditActor = TextActor.Create(value.TrimStart('*'), "@MiscGraphics\\LindseySmall", credits);
                    creditActor.Color = Color.LightBlue;
                }
                else
                {
                    creditActor = TextActor.Create(value.TrimStart('*'), "@MiscGraphics\\LindseySmall", credits);
                }

                if (creditActor != null)
                {
                    creditActor.Scale = new Vector2(0.8f, 0.8f);
                    creditActor.Y = i;
                    // Centres horizontally only, keeping the Y just set.
                    creditActor.Center(new RectangleF(0, 0, 1280, 720), true, false);
                    i += creditActor.ScaledRectangle.Height - 10;
                }
                else
                {
                    i += 30;
                }
            }

            // Reads the last actor created, so the resource must contain at least one line.
            creditsBottomY = creditActor.ScaledRectangle.Bottom;
            #endregion
        }

        public override void Start()
        {
            base.Start();

            // Clear any actors from the previous game scene.
            this["Plane"].Actors.Clear();
            this["Exhaust"].Actors.Clear();

            // Only the background layers are reactivated below; the menu layers come back through
            // the screen choice further down.
            foreach (Layer l in Layers)
            {
                // Deactivate all layers and hook their fade completion.
                l.Deactivate();

                // The handler is hooked only before the player first passes press-start, so later
                // Start calls do not add it again.
                if (!hasHitStart)
                    l.FadeComplete += new EventHandler(layer_FadeComplete);
            }

            // Activate the background layers.
            this["Back"].Activate();
            this["Exhaust"].Activate();
            this["Plane"].Activate();
            this["Grass"].Activate();
            this["SunGlow"].Activate();

            // Cancels any fade still pending on the layers, so HasFadingLayers does not hold input
            // when the scene resumes.
            for (int i = 0; i < Layers.Count; i++)
                Layers[i].StopFade();

            // The first entry shows press-start. Later entries honour GotoCredits first, then
            // GotoPurchase, and otherwise fade in the main menu.
            if (!hasHitStart)
            {
                this["PressStart"].Activate();
                screen = MenuScreen.PressStart;
            }
            else
            {
                #region credits
                if (GotoCredits)
                {
                    // Restarts the credits scroll from the top.
                    this.credits.VisualOffset = Vector2.Zero;

                    // The credits are shown directly without a fade, with the main menu layers
                    // hidden.
                    this["MenuItems"].Enabled = this["MenuItems"].Visible = false;
                    this["TitleGlow"].Enabled = this["TitleGlow"].Visible = false;

                    this["Credits"].Enabled = this["Credits"].Visible = true;
                    this["Credits"].Color = Microsoft.Xna.Framework.Graphics.Color.White;
                    screen = MenuScreen.Credits;
                    GotoCredits = false;
                }
                else if (GotoPurchase)
                {
                    // Entered this way, B on the purchase screen returns to the main menu instead
                    // of quitting.
                    SetPurchaseOptions(false);
                    this["MenuItems"].Enabled = this["MenuItems"].Visible = false;
                    this["TitleGlow"].Enabled = this["TitleGlow"].Visible = false;

                    this["Purchase"].Enabled = this["Purchase"].Visible = true;
                    this["Purchase"].Color = Microsoft.Xna.Framework.Graphics.Color.White;
                    screen = MenuScreen.PurchaseQuitScreen;
                    GotoPurchase = false;
                }
                else
                {
                    FadeLayerIn(MenuScreen.MainMenu);
                }
                #endregion

                SoundManager.PlayMusic("Menu", true);
            }
        }

        /// <summary>
        /// Runs when any hooked layer finishes a fade. A layer left fully transparent (alpha byte
        /// 0) is hidden and disabled, which is how FadeLayerOut finally removes a screen.
        /// </summary>
        private void layer_FadeComplete(object sender, EventArgs e)
        {
            Layer layer = sender as Layer;
            if (layer.Color.A < 1)
            {
                layer.Visible = false;
                layer.Enabled = false;
            }
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            #region switch to night
            // Day/night and trial visuals are refreshed before the early returns below, so they
            // stay current during transitions and fades.
            Game breeze = game as Game;
            nightMode = breeze.Levels.AreAllLevelsBeatenWellaTo();
            // Daytime sprites show only when nightMode is false, and the night backdrop and grass
            // only when it is true.
            this["Back"]["Back"].Visible = this["Grass"]["Grass"].Visible = this["SunGlow"]["Sun"].Visible = !(nightMode);
            this["Back"]["BackNight"].Visible = this["Grass"]["GrassNight"].Visible = nightMode;


            // The purchase menu item and the trial banner appear only in trial mode.
            this["MenuItems"]["PurchaseGame"].Visible = breeze.IsTrial;
            this["Trial"].Visible = breeze.IsTrial;
            #endregion

            if (Game.IsTransitionActive)
                return;

            // Unloads the first intro module found, at most one per update. The break leaves the
            // loop right after the collection is changed.
            foreach (var module in Game.Modules)
            {
                if (module.Name == "KitaeIntro" || module.Name == "KitaeWellaTo")
                {
                    Game.Modules.Unload(module.Name);
                    GC.Collect();
                    break;
                }
            }

            // While any layer fades, the credits scroll, the plane timer and menu input all pause.
            if (HasFadingLayers())
                return;

            // Row 4 is the purchase entry. Once the game is no longer a trial, a selection left on
            // it moves back to row 0.
            if (!breeze.IsTrial && option == 4)
                option = 0;

            // Menu input comes from the controller that pressed Start.
            Pad pad = Pads[breeze.PlayerIndex];

            #region planes
            planeCount += gameTime.ElapsedGameTime;

            // Scroll the credits.
            credits.VisualOffset += new Vector2(0, -.4f * distance);
            // The offset moves up by 0.4 per unit of distance each update. Once the last line's
            // bottom has passed above the top edge, the offset snaps back to zero and the credits
            // start again from 700.
            if (credits.VisualOffset.Y < -creditsBottomY)
            {
                credits.VisualOffset = Vector2.Zero;
            }

            // One plane spawns each time more than planeEvery (60 seconds) has built up. The
            // counter restarts at zero rather than carrying over the excess.
            if (planeCount > planeEvery)
            {
                planeCount = TimeSpan.Zero;
                SpawnPlane();
            }
            #endregion

            switch (screen)
            {
                case MenuScreen.PressStart:
                    PressStartScreen(breeze);
                    break;
                case MenuScreen.MainMenu:
                    MainMenuScreen(breeze, pad);
                    break;
                case MenuScreen.Options:
                    OptionsMenuScreen(breeze, pad);
                    break;
                case MenuScreen.Instructions1:
                    Instructions1Screen(breeze, pad);
                    break;
                case MenuScreen.Instructions2:
                    Instructions2Screen(breeze, pad);
                    break;
                case MenuScreen.Credits:
                    CreditsScreen(breeze, pad);
                    break;
                case MenuScreen.PurchaseQuitScreen:
                    PurchaseScreen(breeze, pad);
                    break;
                case MenuScreen.SelectDifficulty:
                    SelectDifficulty(breeze, pad);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Handles the purchase/quit screen shown to trial players.
        /// </summary>
        public void PurchaseScreen(Game breeze, Pad pad)
        {
            // If the game becomes purchased while this screen is open, the screen closes itself
            // and returns to the main menu with row 0 selected.
            if (!breeze.IsTrial)
            {
                FadeLayerOut(MenuScreen.PurchaseQuitScreen);
                FadeLayerIn(MenuScreen.MainMenu);
                option = 0;
                return;
            }

            if (pad.APressed || Keyboard.IsKeyHeld(Keys.A))
            {
                breeze.PlaySound("Pop");
                // Opening the marketplace can throw; the exception becomes an on-screen warning
                // instead of ending the game.
                try
                {
                    Microsoft.Xna.Framework.GamerServices.Guide.ShowMarketplace(breeze.PlayerIndex);
                }
                catch
                {
                    Game.AlertWarning("Unable to show Marketplace dialog. (Note: You must be signed in with an XBox Live account to purchase this game.)");
                }
            }
            else if (pad.BPressed || Keyboard.IsKeyHeld(Keys.B))
            {
                // The quit variant is reached from the main menu's last row in trial mode.
                if (purchaseShouldAllowQuit)
                    Game.Exit();
                else
                {
                    FadeLayerOut(MenuScreen.PurchaseQuitScreen);
                    FadeLayerIn(MenuScreen.MainMenu);
                    breeze.PlaySound("Pop");
                }
            }
        }

        private void MainMenuScreen(Game breeze, Pad pad)
        {
            // Move the menu up and down.
            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Keys.Down))
            {
                // Down stops at row 5. Outside trial mode row 4 is jumped over, so down from row 3
                // lands on 5 and up from row 5 lands on 3.
                if (option < totalOptions - 1)
                {
                    option++;
                    if (!breeze.IsTrial  && option == 4)
                        option++;      
                    breeze.PlaySound("Click");
                }
            }
            else if (pad.LeftThumbStickUpPressed || pad.DPadUpPressed || Keyboard.IsKeyPressed(Keys.Up))
            {
                if (option > 0)
                {
                    option--;
                    if (!breeze.IsTrial  && option == 4)
                        option--;
                    breeze.PlaySound("Click");
                }
            }

            // Rows are 32 pixels apart, so row 3 places the arrow 96 pixels below its load-time
            // position.
            arrow.Location = arrowLocation + new Vector2(0, option * 32);

            // If the player pressed A, go to the desired menu.
            if (pad.APressed || Keyboard.IsKeyPressed(Keys.Enter))
            {
                breeze.PlaySound("Pop");
                switch (option)
                {
                    // Play opens difficulty selection with Normal (row 1) preselected, and the
                    // arrow is placed one 132-pixel row down to match.
                    case 0:
                        difficultyOption = 1;
                        difficultyArrow.Location = difficultyArrowLocation + new Vector2(0, 1 * 132);
                        FadeLayerOut(MenuScreen.MainMenu);
                        FadeLayerIn(MenuScreen.SelectDifficulty);
                        break;
                    case 1:
                        // Options edits a copy, so backing out with B can discard the changes.
                        SetOptions(breeze.Options.Copy());
                        FadeLayerOut(MenuScreen.MainMenu);
                        FadeLayerIn(MenuScreen.Options);
                        break;
                    case 2:
                        FadeLayerOut(MenuScreen.MainMenu);
                        FadeLayerIn(MenuScreen.Instructions1);
                        break;
                    case 3:
                        // Credits always start from the top when opened from the menu.
                        credits.VisualOffset = Vector2.Zero;
                        FadeLayerOut(MenuScreen.MainMenu);
                        FadeLayerIn(MenuScreen.Credits);
                        break;
                    case 4:
                        // Opened from its own row, the purchase screen offers Back rather than
                        // Quit.
                        purchaseShouldAllowQuit = false;
                        FadeLayerOut(MenuScreen.MainMenu);
                        FadeLayerIn(MenuScreen.PurchaseQuitScreen);
                        break;
                    case 5:
                        // In trial mode, Quit first shows the purchase screen with a Quit button;
                        // the full game exits at once.
                        if (breeze.IsTrial)
                        {
                            SetPurchaseOptions(true);
                            FadeLayerOut(MenuScreen.MainMenu);
                            FadeLayerIn(MenuScreen.PurchaseQuitScreen);
                        }
                        else
                        {
                            Game.Exit();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Paints the option bars. Every Music and Sound actor is reset to white, then MusicN and
        /// SoundN for N from 1 up to the volume turn green. A music volume of 3 lights Music1 to
        /// Music3, and a volume of 0 lights none.
        /// </summary>
        public void SetOptions(OptionsData data)
        {
            // OptionsMenuScreen keeps editing this same object afterwards.
            tempOptionsData = data;

            foreach (Actor actor in this["Options"].Actors)
            {
                if (actor.Name.StartsWith("Music") || actor.Name.StartsWith("Sound"))
                    (actor as SpriteActor).Color = Color.White;
            }

            for (int i = 1; i <= data.MusicVolume; i++)
            {
                (this["Options"].Actors["Music" + i.ToString()] as SpriteActor).Color = Color.LawnGreen;
            }

            for (int i = 1; i <= data.SoundVolume; i++)
            {
                (this["Options"].Actors["Sound" + i.ToString()] as SpriteActor).Color = Color.LawnGreen;
            }
        }

        /// <summary>
        /// Rows are 0 for music, 1 for sound and 2 for confirm. Left and right change the
        /// highlighted volume within 0 to 10.
        /// </summary>
        private void OptionsMenuScreen(Game breeze, Pad pad)
        {
            // Move the menu up and down.
            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Keys.Down))
            {
                if (optionMenuOption < totalOptionMenuOptions - 1)
                {
                    optionMenuOption++;
                    breeze.PlaySound("Click");
                }
            }
            else if (pad.LeftThumbStickUpPressed || pad.DPadUpPressed || Keyboard.IsKeyPressed(Keys.Up))
            {
                if (optionMenuOption > 0)
                {
                    optionMenuOption--;
                    breeze.PlaySound("Click");
                }
            }
            else if (pad.LeftThumbStickRightPressed || pad.DPadRightPressed || Keyboard.IsKeyPressed(Keys.Right))
            {
                if (optionMenuOption == 0)
                {
                    if (tempOptionsData.MusicVolume < 10)
                    {
                        tempOptionsData.MusicVolume++;
                        // Each change is applied to the game at once so the player hears it, then
                        // the bars are repainted from the same data.
                        tempOptionsData.Apply(Game);
                        SetOptions(tempOptionsData);
                    }
                }
                else if (optionMenuOption == 1)
                {
                    if (tempOptionsData.SoundVolume < 10)
                    {
                        tempOptionsData.SoundVolume++;
                        tempOptionsData.Apply(Game);
                        SetOptions(tempOptionsData);
                        breeze.PlaySound("Click");
                    }
                }
            }
            else if (pad.LeftThumbStickLeftPressed || pad.DPadLeftPressed || Keyboard.IsKeyPressed(Keys.Left))
            {
                if (optionMenuOption == 0)
                {
                    if (tempOptionsData.MusicVolume > 0)
                    {
                        tempOptionsData.MusicVolume--;
                        tempOptionsData.Apply(Game);
                        SetOptions(tempOptionsData);
                    }
                }
                else if (optionMenuOption == 1)
                {
                    if (tempOptionsData.SoundVolume > 0)
                    {
                        tempOptionsData.SoundVolume--;
                        tempOptionsData.Apply(Game);
                        SetOptions(tempOptionsData);
                        breeze.PlaySound("Click");
                    }
                }
            }

            // Option rows are 92 pixels apart.
            optionsArrow.Location = optionsArrowLocation + new Vector2(0, optionMenuOption * 92);

            if (pad.APressed || Keyboard.IsKeyPressed(Keys.Enter))
            {
                switch (optionMenuOption)
                {
                    // Confirm makes the working copy the game's options and saves it to the game's
                    // store before returning to the main menu.
                    case 2:
                        breeze.PlaySound("Pop");
                        breeze.Options = tempOptionsData;
                        breeze.Options.Save(breeze.Store);
                        FadeLayerIn(MenuScreen.MainMenu);
                        FadeLayerOut(MenuScreen.Options);
                        return;
                    default:
                        break;
                }
            }

            // B reapplies the stored options, undoing the live changes made while browsing. The
            // working copy is replaced on the next visit.
            if (pad.BPressed || Keyboard.IsKeyPressed(Keys.B))
            {
                breeze.PlaySound("Pop");
                breeze.Options.Apply(breeze);
                FadeLayerIn(MenuScreen.MainMenu);
                FadeLayerOut(MenuScreen.Options);
            }
        }

        private void SelectDifficulty(Game breeze, Pad pad)
        {
            // Move the menu up and down.
            if (pad.LeftThumbStickDownPressed || pad.DPadDownPressed || Keyboard.IsKeyPressed(Keys.Down))
            {
                if (difficultyOption < totalDifficultyOptions - 1)
                {
                    difficultyOption++;
                    breeze.PlaySound("Click");
                }
            }
            else if (pad.LeftThumbStickUpPressed || pad.DPadUpPressed || Keyboard.IsKeyPressed(Keys.Up))
            {
                if (difficultyOption > 0)
                {
                    difficultyOption--;
                    breeze.PlaySound("Click");
                }
            }

            // Difficulty rows are 132 pixels apart.
            difficultyArrow.Location = difficultyArrowLocation + new Vector2(0, difficultyOption * 132);

            if (pad.APressed || Keyboard.IsKeyPressed(Keys.Enter))
            {
                breeze.PlaySound("Pop");
                // Rows run hardest first: 0 is Hardcore, 1 is Normal, 2 is Easy.
                switch (difficultyOption)
                {
                    case 0:
                        breeze.GameMode = GameMode.Hardcore;
                        break;
                    case 1:
                        breeze.GameMode = GameMode.Normal;
                        break;
                    case 2:
                        breeze.GameMode = GameMode.Easy;
                        break;
                }

                // Leaves the menu for level selection and deactivates this scene. The return skips
                // the B check below.
                breeze.GotoLevelSelect(this);
                Deactivate();
                return;
            }

            if (pad.BPressed || Keyboard.IsKeyPressed(Keys.B))
            {
                breeze.PlaySound("Pop");
                FadeLayerIn(MenuScreen.MainMenu);
                FadeLayerOut(MenuScreen.SelectDifficulty);
            }
        }

        /// <summary>
        /// Checks controllers One to Four in order, so the lowest-numbered controller pressing
        /// Start in the same frame becomes the player. Enter on the keyboard picks controller One.
        /// </summary>
        private void PressStartScreen(Game breeze)
        {
            if (Pads[PlayerIndex.One].StartPressed)
            {
                breeze.PlayerIndex = PlayerIndex.One;
                hasHitStart = true;
            }
            else if (Pads[PlayerIndex.Two].StartPressed)
            {
                breeze.PlayerIndex = PlayerIndex.Two;
                hasHitStart = true;
            }
            else if (Pads[PlayerIndex.Three].StartPressed)
            {
                breeze.PlayerIndex = PlayerIndex.Three;
                hasHitStart = true;
            }
            else if (Pads[PlayerIndex.Four].StartPressed)
            {
                breeze.PlayerIndex = PlayerIndex.Four;
                hasHitStart = true;
            }
            else if (Keyboard.IsKeyPressed(Keys.Enter))
            {
                breeze.PlayerIndex =  PlayerIndex.One;
                hasHitStart = true;
            }

            if (hasHitStart)
            {
                screen = MenuScreen.MainMenu;
                // Storage selection and loading run only here, once the player is chosen.
                breeze.SelectStorageDeviceAndLoad();
                breeze.PlaySound("Pop");
                FadeLayerOut(MenuScreen.PressStart);
                FadeLayerIn(MenuScreen.MainMenu);
                canSpawnPlanes = true;
                SoundManager.PlayMusic("Menu", true);

                // Setting the counter equal to planeEvery makes the first plane appear on the
                // first update after the fades end, since that update's elapsed time pushes it
                // past the threshold.
                planeCount = planeEvery;
            }
        }

        /// <summary>
        /// On the first instructions page, A or Enter moves to page two, and B or Back returns to
        /// the main menu.
        /// </summary>
        private void Instructions1Screen(Game breeze, Pad pad)
        {
            if (Pads[breeze.PlayerIndex].APressed || Keyboard.IsKeyPressed(Keys.A) || Keyboard.IsKeyPressed(Keys.Enter))
            {
                FadeLayerOut(MenuScreen.Instructions1);
                FadeLayerIn(MenuScreen.Instructions2);
                breeze.PlaySound("Pop");
            }
            else if (Pads[breeze.PlayerIndex].BPressed || Keyboard.IsKeyPressed(Keys.B) || Keyboard.IsKeyPressed(Keys.Back))
            {
                FadeLayerOut(MenuScreen.Instructions1);
                FadeLayerIn(MenuScreen.MainMenu);
                breeze.PlaySound("Pop");
            }
        }

        /// <summary>
        /// Any confirm or back input on the second page returns to the main menu.
        /// </summary>
        private void Instructions2Screen(Game breeze, Pad pad)
        {
            if (Pads[breeze.PlayerIndex].APressed || Keyboard.IsKeyPressed(Keys.A) || Keyboard.IsKeyPressed(Keys.Enter) || Pads[breeze.PlayerIndex].BPressed || Keyboard.IsKeyPressed(Keys.B) || Keyboard.IsKeyPressed(Keys.Back))
            {
                breeze.PlaySound("Pop");
                FadeLayerOut(MenuScreen.Instructions2);
                FadeLayerIn(MenuScreen.MainMenu);
            }
        }

        /// <summary>
        /// Credits close on any confirm or back input; Update drives the scroll itself.
        /// </summary>
        private void CreditsScreen(Game breeze, Pad pad)
        {
            if (Pads[breeze.PlayerIndex].APressed || Keyboard.IsKeyPressed(Keys.A) || Keyboard.IsKeyPressed(Keys.Enter) || Pads[breeze.PlayerIndex].BPressed || Keyboard.IsKeyPressed(Keys.B) || Keyboard.IsKeyPressed(Keys.Back))
            {
                FadeLayerOut(MenuScreen.Credits);
                FadeLayerIn(MenuScreen.MainMenu);
                breeze.PlaySound("Pop");
            }
        }

        #region fading
        /// <summary>
        /// Sets the current screen at once, so input goes to the new handler as soon as the fades
        /// finish. It then activates the screen's layer and fades it in over fadeTime.
        /// </summary>
        public void FadeLayerIn(MenuScreen screen)
        {
            this.screen = screen;
            string layer = null;
            switch (screen)
            {
                case MenuScreen.PressStart:
                    layer = "PressStart";
                    break;
                // The main menu uses two layers, handled here, and returns before the single-layer
                // code below.
                case MenuScreen.MainMenu:
                    this["MenuItems"].Activate();
                    this["MenuItems"].FadeIn(InterpolationMethod.InBack, fadeTime);
                    this["TitleGlow"].Activate();
                    this["TitleGlow"].FadeIn(InterpolationMethod.InBack, fadeTime);
                    return;
                case MenuScreen.Options:
                    layer = "Options";
                    break;
                case MenuScreen.Instructions1:
                    layer = "Instructions1"; 
                    break;
                case MenuScreen.Instructions2:
                    layer = "Instructions2";
                    break;
                case MenuScreen.Credits:
                    layer = "Credits";
                    break;
                case MenuScreen.PurchaseQuitScreen:
                    // Refreshes the Quit/Back label from the current flag before the layer shows.
                    SetPurchaseOptions(purchaseShouldAllowQuit);
                    layer = "Purchase";
                    break;
                case MenuScreen.SelectDifficulty:
                    layer = "SelectDifficulty";
                    break;
                default:
                    break;
            }

            this[layer].Activate();
            this[layer].FadeIn(InterpolationMethod.InBack, fadeTime);
        }

        /// <summary>
        /// Fades out a screen's layers without changing the current screen, so callers pair it with
        /// FadeLayerIn. When the fade ends at alpha 0, layer_FadeComplete hides and disables the
        /// layer.
        /// </summary>
        public void FadeLayerOut(MenuScreen screen)
        {
            string layer = null;
            switch (screen)
            {
                case MenuScreen.PressStart:
                    layer = "PressStart";
                    break;
                case MenuScreen.MainMenu:
                    this["MenuItems"].FadeOut(InterpolationMethod.InBack, fadeTime);
                    this["TitleGlow"].FadeOut(InterpolationMethod.InBack, fadeTime);
                    return;
                case MenuScreen.Options:
                    layer = "Options";
                    break;
                case MenuScreen.Instructions1:
                    layer = "Instructions1";
                    break;
                case MenuScreen.Instructions2:
                    layer = "Instructions2";
                    break;
                case MenuScreen.Credits:
                    layer = "Credits";
                    break;
                case MenuScreen.PurchaseQuitScreen:
                    layer = "Purchase";
                    break;
                case MenuScreen.SelectDifficulty:
                    layer = "SelectDifficulty";
                    break;
                default:
                    break;
            }

            this[layer].FadeOut(InterpolationMethod.InBack, fadeTime);
        }

        /// <summary>
        /// Stores the flag and sets the purchase screen's button label to match.
        /// </summary>
        public void SetPurchaseOptions(bool purchaseScreenShouldAllowQuit)
        {
            purchaseShouldAllowQuit = purchaseScreenShouldAllowQuit;
            if (purchaseShouldAllowQuit)
                (this["Purchase"]["QuitText"] as TextActor).Text = "Quit";
            else
                (this["Purchase"]["QuitText"] as TextActor).Text = "Back";
        }

        /// <summary>
        /// Returns true while any layer in the scene is fading. Update uses this to hold input and
        /// timers.
        /// </summary>
        public bool HasFadingLayers()
        {
            for (int i = 0; i < Layers.Count; i++)
            {
                if (Layers[i].IsFading)
                    return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Spawns one plane or shooting star with an exhaust emitter, both copied from templates in
        /// the MainMenu module.
        /// </summary>
        public void SpawnPlane()
        {
            if (!canSpawnPlanes)
                return;

            // One random value from -30 to -5 is passed to both Push calls, so the actor and its
            // exhaust get the same push.
            float velX = Mathematics.RandomFloat(-30, -5);

            EmitterActor exhaust = Game.Modules["MainMenu"].Actors[nightMode ? "ShootingStarExhaust" : "PlaneExhaust"].ShallowCopy() as EmitterActor;
            exhaust.Location = new Vector2(50, 500);
            exhaust.Push(velX, 1);
            // Both get identical physics controllers and are culled once their X goes past 1330,
            // beyond the 1280-wide screen.
            exhaust.Controllers.Add(new SimplePhysicsController(new World(.0002f, 0, 0)));
            exhaust.Controllers.Add(new LocationCullController(Axis.X, Condition.GreaterThan, 1330));
            exhaust.Start();

            SpriteActor plane = Game.Modules["MainMenu"].Actors[nightMode ? "ShootingStar" : "Plane"].ShallowCopy() as SpriteActor;
            plane.Location = new Vector2(50, 500);
            plane.Push(velX, 1);
            plane.Controllers.Add(new SimplePhysicsController(new World(.0002f, 0, 0)));
            // Only daytime planes turn to face their direction of travel.
            if (!nightMode)
                plane.Controllers.Add(new RotateToDirectionController());
            plane.Controllers.Add(new LocationCullController(Axis.X, Condition.GreaterThan, 1330));
            // Added to the layers that Start clears, so leftover planes are removed when the scene
            // restarts.
            this["Plane"].Actors.Add(plane);
            this["Exhaust"].Actors.Add(exhaust);
        }
    }
}
