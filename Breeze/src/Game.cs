/*
 * Sets up the game as a whole: it holds the shared transitions, scenes, options and level progress
 * that every scene reaches through its Game reference. LoadContent builds the transitions and
 * looks up scenes by module name, then either plays the intro or loads storage and jumps straight
 * to a level. SelectStorageDeviceAndLoad must run before ActiveLevelData or Levels.LevelData is
 * used, since it fills the level collections. The Goto methods switch scenes with a timed
 * transition and hide the HUD.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Kitae;
using Kitae.Transitions;

namespace Breeze
{
    /// <summary>
    /// Tutorial and Hard are single-bit values, so they can be combined as flags, while Normal is
    /// zero.
    /// </summary>
    public enum GameMode
    {
        Normal = 0,
        Tutorial = (1 << 0),
        Hard = (1 << 1)
    }
    public class Game : KitaeGame
    {
        public bool PCRelease = false;
        public bool PCInput = false;

        public GameMode GameMode = GameMode.Normal;
        
        /// <summary>
        /// One-based level number; zero means start normally with the intro, while for example 3
        /// skips the intro and loads the level at index 2.
        /// </summary>
        public int StraightToLevel = 0;

        public PlayerIndex PlayerIndex;
        public List<Transition> Transitions = new List<Transition>();
        public LevelSelectScene LevelSelect;
        public MainMenuScene MainMenu;
        public Scene GameComplete;

        public DeathScene DeathScene;
        public TransitionBuffer Buffer;
        public Transition WaveTransition;
        public Transition SaturateTransition;
        public SoundInstance FanSound;

        public OptionsData Options;

        public LevelManager Levels;

        /// <summary>
        /// The gamer services component is only added when PCRelease is false, and the trial mode
        /// simulation is turned off.
        /// </summary>
        public Game()
        {
            Content.RootDirectory = "Content";
            if (!PCRelease)
            {
                this.Components.Add(new GamerServicesComponent(this));

            }
            Guide.SimulateTrialMode = false;
        }

        public bool IsTrial
        {
            get 
            {
                if (PCRelease)
                    return false;
                return Guide.IsTrialMode;
            }
        }

        /// <summary>
        /// Indexes the loaded level collection by the current level index, so it needs
        /// SelectStorageDeviceAndLoad to have run first.
        /// </summary>
        public LevelData ActiveLevelData
        {
            get
            {
                return Levels.LevelData.Data[Levels.LevelIndex];
            }
        }

        public void SelectStorageDeviceAndLoad()
        {
            // When gamer services exist and no direct level was asked for, this blocks in a loop,
            // showing the sign-in guide until a gamer is signed in on PlayerIndex.
            if (HasGamerServices && StraightToLevel == 0)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex];
                while (gamer == null)
                {
                    WaitForGuide();
                    Guide.ShowSignIn(1, false);
                    WaitForGuide();
                    Wait();
                    gamer = Gamer.SignedInGamers[PlayerIndex];
                }
            }

            // A failed storage request only raises an alert; loading still goes on.
            if (!Store.RequestPlayerStorage(PlayerIndex))
                Store.AlertNoSave();

            Options = OptionsData.Load(Store);
            Options.Apply(this);

            Levels.LevelData = LevelDataCollection.Load(Store);
            Levels.HardData = HardcoreDataCollection.Load(Store);
            // The level data is written back right after loading, so the store holds a file in the
            // current layout.
            Levels.LevelData.Save(Store);
        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            Levels = new LevelManager(this);
            Buffer = new TransitionBuffer(this, RenderTargetUsage.PreserveContents);
            // Order matters: the Goto methods and the intro use Transitions[1], which is the
            // radial blur added here.
            Transitions.Add(new CircleTransition(this, 0.1f));
            Transitions.Add(new RadialBlurTransition(this));
            WaveTransition = new RippleTransition(this);
            SaturateTransition = new SaturateTransition(this);

            FanSound = Modules["Sounds"].Sounds["FanLoop"].CreateInstance();
            FanSound.IsLooped = true;

            LevelSelect = Modules["LevelSelect"].Scenes["LevelSelect"] as LevelSelectScene;
            GameComplete = Modules["Levels"].Scenes["GameComplete"];
            DeathScene = Modules["Levels"].Scenes["Death"] as DeathScene;
            MainMenu = Modules["MainMenu"].Scenes["MainMenu"] as MainMenuScene;

            if (StraightToLevel == 0)
            {
                var wellato = Modules.Load("RalleRenCity");
                Modules.Load("KitaeIntro");
                wellato["WellaToIntro"].Activate();
            }
            else
            {
                SelectStorageDeviceAndLoad();
                Levels.GotoLevel(StraightToLevel - 1);
            }

            // Remembers that the game began as a trial, so Update can save progress once the trial
            // ends.
            checkForTrailChanges = IsTrial;

            Mouse.Enabled = PCInput;
            Keyboard.Enabled = PCInput;
        }

        bool checkForTrailChanges;

        protected override void Update(GameTime gameTime, float distance)
        {
            base.Update(gameTime, distance);

            // Runs once: after a purchase ends trial mode, the level data is saved and the flag is
            // cleared so it isn't saved again.
            if (checkForTrailChanges && !IsTrial && Levels.LevelData != null)
            {
                checkForTrailChanges = false;
                Levels.SaveLevelData();
            }
        }

        protected override void Draw(GameTime gameTime, float distance)
        {
            base.Draw(gameTime, distance);
        }

        public void DeactivateHud()
        {
            this["Levels"]["HUD"].Deactivate();
        }

        /// <summary>
        /// The target scene is activated before the transition starts so it is running while it
        /// fades in, then the HUD is hidden.
        /// </summary>
        public void GotoLevelSelect(Scene fromScene)
        {
            LevelSelect.Activate();
            StartTransition(fromScene, LevelSelect, TimeSpan.FromSeconds(1), InterpolationMethod.Linear, Transitions[1], Buffer);
            DeactivateHud();
        }

        public void GotoMainMenu(Scene fromScene)
        {
            MainMenu.Activate();
            StartTransition(fromScene, MainMenu, TimeSpan.FromSeconds(1), InterpolationMethod.Linear, Transitions[1], Buffer);
            DeactivateHud();
        }

        public void GotoGameComplete(Scene fromScene)
        {
            GameComplete.Activate();
            // The game complete screen gets a slower ten-second ripple transition instead of the
            // one-second radial blur.
            StartTransition(fromScene, GameComplete, TimeSpan.FromSeconds(10), InterpolationMethod.Linear, WaveTransition, Buffer);
            DeactivateHud();
        }

        public void PlaySound(string sound)
        {
            Modules["Sounds"].Sounds[sound].Play();
        }

        /// <summary>
        /// Leaves a growing, fading copy of the actor in the layer: the copy is halted, its scale
        /// grows through ScaleVelocity, an AlphaAdjustController lowers its alpha, and an
        /// alpha-culling controller is attached.
        /// </summary>
        public void PunchActor(Actor actor, Layer layer)
        {
            var clone = actor.ShallowCopy(false);
            clone.Velocity = Vector2.Zero;
            clone.ScaleVelocity = new Vector2(0.014f, 0.014f);
            clone.Controllers.Add(new Kitae.Controllers.AlphaAdjustController(-0.007f));
            clone.Controllers.Add(new Kitae.Controllers.AlphaCullController(0, 1));
            layer.Actors.Add(clone);
        }
    }
}
