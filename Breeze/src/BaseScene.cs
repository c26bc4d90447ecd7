/*
 * Runs one playable level: the player is a physics-driven sprite pushed by a fan cursor that
 * orbits it. Load reads the scene's layers and attribute settings once, Start rebuilds the player,
 * cursor, orbs and HUD state for each attempt, and Update drives input, fan pushes, wind zones,
 * orb pickups and layer collisions each frame. The State field gates Update: LockedAtStart waits
 * for the first trigger press before physics is attached, Playing runs the full simulation, and
 * Win, SecretWin and Kill move it to LevelComplete or Dead. Petals are spawned from lazily built
 * pools while the player moves fast, and switch actors keep their timers as string attributes on
 * the actors themselves.
 */
using Kitae;
using Kitae.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace Breeze
{
    /// <summary>
    /// Level scene that holds the per-level settings read from scene attributes and the runtime
    /// state shared between Start, Update and the collision helpers.
    /// </summary>
    public class BaseScene : Scene
    {
        /// <summary>
        /// Largest distance the fan cursor may be from the player on gamepad input; beyond this it
        /// is pulled back onto a circle of this radius.
        /// </summary>
        private float ScreenLock = 250; //250
        /// <summary>
        /// Smallest distance the fan cursor may be from the player in LockedAtStart, Easy, and
        /// Normal with the trigger released; closer cursors are pushed out to this radius.
        /// </summary>
        private float ScreenInnerLock = 70; // 70

        /// <summary>
        /// Number of petal sprite pools, one for each of the sprites Petel1 through Petel5.
        /// </summary>
        private const int totalPetels = 5;

        public Layer BackgroundLayer;
        public Layer ForegroundLayer;
        public Layer PlayerLayer;
        public Layer GameLayer;
        public Layer Orbs;
        public Layer OrbsDefinition;
        public Layer GlowLayer;
        public Layer WindLayer;
        public Layer MidgroundLayer;
        public Layer WindParticlesLayer;
        public Layer BlackoutLayer;

        public PauseScene Pause;
        public HudScene Hud;
        public LevelCompleteScene LevelComplete;


        /// <summary>
        /// Pitch the orb pickup sound reaches once every orb defined in OrbsDefinition has been
        /// collected.
        /// </summary>
        public float MaxPitch = 0.4f;
        /// <summary>
        /// Pitch used for the next orb pickup sound; Start sets it back to 0.1 and each pickup
        /// raises it by PitchIncrease.
        /// </summary>
        public float CurrentPitch = 0.1f;

        public SpriteActor Player;
        public AnimatedSpriteActor Cursor;

        public SpriteActor Background;

        /// <summary>
        /// Background location as authored, used as the anchor for parallax scrolling.
        /// </summary>
        public Vector2 BackgroundOrigin;
        /// <summary>
        /// Player location as authored; the parallax offset is measured from here.
        /// </summary>
        public Vector2 PlayerOrigin;
        /// <summary>
        /// Extra spin speed for the fan animation; each frame it gains 8 times the trigger value
        /// and then decays by a factor of 0.91.
        /// </summary>
        public float FanAcceleration;

        /// <summary>
        /// Starts locked so the level waits for the first trigger press or click before physics
        /// moves the player.
        /// </summary>
        public PlayerState State = PlayerState.LockedAtStart;

        /// <summary>
        /// Player's physics controller; it is only attached when play begins, and braking changes
        /// its friction.
        /// </summary>
        SimplePhysicsController physics = null;
        Sound SunshineSound;
        SpriteActor Halo;
        SpriteActor Glow;
        SpriteActor Goal;

        public float EasyModeTotalTimeMultiplier = 1.5f;
        public float NormalModeTotalTimeMultiplier = 1.2f;

        /// <summary>
        /// Tint and attributes are applied together: this color marks a switch that is off,
        /// switchOn marks one that is on.
        /// </summary>
        public Color switchOff = new Color((byte)236, (byte)4, (byte)0, (byte)202);
        public Color switchOn = new Color((byte)36, (byte)227, (byte)8, (byte)202);

        /// <summary>
        /// Time limit after the game mode is applied, truncated to whole seconds: a 45 second level
        /// gives 67 seconds on Easy (45 × 1.5 = 67.5) and 54 on Normal; any other mode uses
        /// TotalTime unchanged.
        /// </summary>
        public TimeSpan ActualTotalTime
        {
            get
            {
                if ((this.Game as Game).GameMode == GameMode.Easy)
                    return TimeSpan.FromSeconds((int)(this.TotalTime.TotalSeconds * EasyModeTotalTimeMultiplier));
                else if ((this.Game as Game).GameMode == GameMode.Normal)
                    return TimeSpan.FromSeconds((int)(this.TotalTime.TotalSeconds * NormalModeTotalTimeMultiplier));
                else
                    return this.TotalTime;
            }
        }

        /// <summary>
        /// Emitter shown around the player while braking; Load makes a shallow copy so this scene
        /// has its own instance.
        /// </summary>
        EmitterActor BrakeGlow;
        DirectionalTrack Track;

        public float PitchIncrease;

        /// <summary>
        /// Set by Start so the tutorial text is pushed to the HUD on the next Update, once the game
        /// mode can be checked there.
        /// </summary>
        bool setTutorialNote = false;

        public float BackgroundParallax;
        public int OrbsRequired;
        public TimeSpan TotalTime;
        public string PlayerActorName;
        public string PlayerActorDeathName;
        public float CursorMaxDistanceEffect;
        public float CursorPushDivisor;
        public float Gravity;
        public float Wind;
        public string Music;
        public string TutorialNote;
        public string HardcoreNote;
        public string LevelName;
        public bool PlayableInDemo;
        public string Difficulty;
        public float WellaToRecord;
        public float BackgroundYOffset;

        /// <summary>
        /// Binds the named layers and companion scenes once and reads level settings from scene
        /// attributes, falling back to the defaults given when an attribute is absent.
        /// </summary>
        public override void Load()
        {
            base.Load();

            // HUD, pause and level-complete scenes are looked up in the Levels module and cast; a
            // scene of another type would leave the field null.
            Hud = (Game.Modules["Levels"].Scenes["HUD"] as HudScene);
            Pause = (Game.Modules["Levels"].Scenes["Pause"] as PauseScene);
            LevelComplete = (Game.Modules["Levels"].Scenes["LevelComplete"] as LevelCompleteScene);

            this.BackgroundLayer = this["Background"];
            this.MidgroundLayer = this["Midground"];
            this.ForegroundLayer = this["Foreground"];
            this.PlayerLayer = this["Player"];
            this.GameLayer = this["Game"];
            this.Orbs = this["Orbs"];
            this.OrbsDefinition = this["OrbsDefinition"];
            this.GlowLayer = this["Glow"];
            this.WindLayer = this["Wind"];
            this.WindParticlesLayer = this["WindParticles"];
            this.BlackoutLayer = this["Blackout"];

            this.BrakeGlow = Game.Modules["MiscGraphics"].Actors["BrakeGlow"].ShallowCopy() as EmitterActor;

            // The first actor of the Background layer is taken as the scrolling background, so the
            // layer must contain a sprite first.
            this.Background = this.BackgroundLayer[0] as SpriteActor;
            this.BackgroundOrigin = this.Background.Location;
            // The first actor of the Player layer is the player template; Start copies it instead
            // of moving it.
            this.PlayerOrigin = this.PlayerLayer[0].Location;

            this.BackgroundParallax = this.Attributes.Get("BackgroundParallax", 10f);
            this.CursorMaxDistanceEffect = this.Attributes.Get("CursorMaxDistanceEffect", 500f);
            this.OrbsRequired = this.Attributes.Get("OrbsRequired", 0);
            // The Time attribute is in seconds, defaulting to 60.
            this.TotalTime = TimeSpan.FromSeconds(this.Attributes.Get("Time", 60));
            this.PlayerActorName = this.Attributes.Get("Player", @"@MiscGraphics\Player_Flower");
            this.PlayerActorDeathName = this.Attributes.Get("PlayerDeath", @"@MiscGraphics\FlowerExplode");
            this.CursorPushDivisor = this.Attributes.Get("CursorPushDivisor", 4f);
            this.Gravity = this.Attributes.Get("Gravity", 0.01f);
            this.Wind = this.Attributes.Get("Wind", 0f);
            this.Music = this.Attributes.Get("Music", "HereWeGo");
            this.TutorialNote = this.Attributes.Get("TutorialNote", "");
            this.HardcoreNote = this.Attributes.Get("TutorialNoteHardcore", "");
            this.Difficulty = this.Attributes.Get("Difficulty", "");
            this.LevelName = this.Attributes.Get("Name", "");
            this.PlayableInDemo = this.Attributes.Get("PlayableInDemo", false);
            this.WellaToRecord = this.Attributes.Get("WellaToRecord", 100f);
            this.BackgroundYOffset = this.Attributes.Get("BackgroundYOffset", 0f);
            this.FlipFanStart = this.Attributes.Get("FlipFanStart", false);
            this.AirBrakes = this.Attributes.Get("AirBrakes", 3);
            this.NoAirBrakes = this.Attributes.Get("NoAirBrakes", false);

            // Spreads the pitch rise from 0.1 up to MaxPitch over all defined orbs: with six
            // definitions each pickup adds (0.4 - 0.1) / 6 = 0.05.
            this.PitchIncrease = (MaxPitch - 0.1f) / this.OrbsDefinition.Actors.Count;

            // Every emitter in the decor layers is flagged Pooled; the Background and Foreground
            // layers are assumed to exist, while WindParticles and Midground are optional.
            foreach (Actor a in this.BackgroundLayer.Actors)
            {
                if (a is EmitterActor)
                    (a as EmitterActor).Pooled = true;
            }

            foreach (Actor actor in this.ForegroundLayer.Actors)
            {
                if (actor is EmitterActor)
                    (actor as EmitterActor).Pooled = true;
            }

            if (this.WindParticlesLayer != null)
            {
                foreach (Actor a in this.WindParticlesLayer.Actors)
                {
                    if (a is EmitterActor)
                        (a as EmitterActor).Pooled = true;
                }
            }

            if (this.MidgroundLayer != null)
            {
                foreach (Actor a in this.MidgroundLayer.Actors)
                {
                    if (a is EmitterActor)
                        (a as EmitterActor).Pooled = true;
                }
            }
        }

        /// <summary>
        /// Set from the FlipFanStart attribute; when true the cursor starts 100 units at negative Y
        /// from the player instead of positive Y.
        /// </summary>
        public bool FlipFanStart;
        /// <summary>
        /// Number of air brakes the level grants before game mode adjustments.
        /// </summary>
        public int AirBrakes;
        public bool NoAirBrakes;
        /// <summary>
        /// Milliseconds spent in the current brake; braking ends once this passes TotalBrakeTime.
        /// </summary>
        public int BrakeTime;
        public int TotalBrakeTime = 500;
        public bool IsBraking;

        /// <summary>
        /// Resets the level for a new attempt: rebuilds the player, cursor and orbs from their
        /// templates, resets HUD, switches and music, then advances the scene so particles are
        /// already running.
        /// </summary>
        public override void Start()
        {
            base.Start();

            this.IsBraking = false;
            this.BrakeTime = 0;

            Game game = this.Game as Game;

            // Trial copies may only play level indices 0 through 4; anything later shows a warning
            // and exits the game.
            if (game.IsTrial && game.Levels.LevelIndex >= 5)
            {
                game.AlertWarning("Trial Mode Restriction", "This level cannot be loaded in trial mode, the game will now be shut down. Please run the game in Full Mode.", "OK");

                this.Game.Exit();
            }

            this.SunshineSound = game.Modules["Sounds"].Sounds["Sunshine"];
            this.Halo = game.Modules["MiscGraphics"].Actors["Halo"] as SpriteActor;
            this.Glow = game.Modules["MiscGraphics"].Actors["Glow"] as SpriteActor;

            // Clearing the game layer drops the previous attempt's player, cursor, petals and
            // death emitter before new ones are added.
            this.GameLayer.Actors.Clear();

            if (this.GlowLayer != null)
            {
                this.GlowLayer.Actors.Clear();
                // The brake glow is re-added after clearing so it survives restarts in the glow
                // layer.
                this.GlowLayer.Actors.Add(this.BrakeGlow);
            }

            this.State = PlayerState.LockedAtStart;

            Hud.Activate();

            // Hardcore mode and levels flagged NoAirBrakes get no brakes; otherwise Easy adds one
            // and the total is held to 0..5, so AirBrakes 3 gives 4 on Easy and AirBrakes 5 still
            // gives 5.
            if (NoAirBrakes || game.GameMode == GameMode.Hardcore)
            {
                this.Hud.Brakes = 0;
            }
            else
            {
                this.Hud.Brakes = (AirBrakes + (game.GameMode == GameMode.Easy ? 1 : 0)).Clamp(0, 5);
            }

            this.Hud.SetBrakesVisibility(this.Hud.Brakes > 0);

            // The authored player stays hidden as a template; a deep copy is what moves, so every
            // restart begins from the authored position.
            this.PlayerLayer[0].Deactivate();

            this.Player = PlayerLayer[0].DeepCopy() as SpriteActor;

            this.GameLayer.Actors.Add(this.Player);
            this.Player.Activate();

            this.Goal = this.ForegroundLayer["Goal"] as SpriteActor;

            // A fresh controller with no friction; it is not attached to the player here, only
            // when the LockedAtStart state ends.
            this.physics = new SimplePhysicsController();
            this.physics.WorldSite = WorldSite.Controller;
            this.World.Wind = Wind;
            this.World.Gravity = Gravity;
            this.physics.Friction = new Vector2(0,0);

            this.Cameras[0].Location = this.Player.Location;

            this.Cursor = base.Game.Modules["MiscGraphics"].Actors["Player_Cursor"].DeepCopy() as AnimatedSpriteActor;

            if (this.FlipFanStart)
            {
                this.Cursor.Location = this.Player.Location + new Vector2(0, -100);
            }
            else
            {
                this.Cursor.Location = this.Player.Location + new Vector2(0, 100);
            }
            this.Cursor.Animations["Rotate"].Speed = 2;
            this.Cursor.Play("Rotate");

            // A separate local controller for the cursor; its 0.1 friction slows the cursor when
            // the stick is released, and it does not replace the player's physics field.
            SimplePhysicsController physics = new SimplePhysicsController();
            physics.Friction = new Vector2(0.1f, 0.1f);
            this.Cursor.Controllers.Add(physics);

            this.GameLayer.Actors.Add(this.Cursor);

            // Orbs collected in the last attempt were removed, so the Orbs layer is rebuilt from
            // the OrbsDefinition templates, each bobbing on Y through a bounce controller.
            this["Orbs"].Actors.Clear();
            foreach (SpriteActor orbDef in this["OrbsDefinition"].Actors)
            {
                SpriteActor orb = orbDef.DeepCopy(true) as SpriteActor;
                orb.Controllers.Add(new PropertyBounceController(BounceProperty.Y, 0.8f, 1f, InterpolationMethod.Linear, 0.02f, 1));
                this["Orbs"].Actors.Add(orb);
            }

            this.setTutorialNote = true;

            // The HUD clock starts at the mode-adjusted time but stays stopped until the player
            // launches.
            this.Hud.SetTime(this.ActualTotalTime);
            this.Hud.ResetSunRequired(this.OrbsRequired);
            this.Hud.StopTiming();

            this.Cameras[0].Location = this.Player.Location;

            // Same parallax formula as in Update, applied here so the background is already in
            // place before the first frame.
            this.Background.Location = this.BackgroundOrigin + ((this.PlayerOrigin - this.Player.Location) / this.BackgroundParallax);
            this.Background.Y += this.BackgroundYOffset;

            base.Game.SoundManager.PlayMusic(this.Music,true);

            this.CurrentPitch = 0.1f;
            this.ResetSwitches();

            int levelID = game.Levels.LevelIndex;

            // Only indices below 60 are passed to the level select scene.
            if (levelID < 60)
                (Game.Modules["LevelSelect"].Scenes["LevelSelect"] as LevelSelectScene).SetSelectedLevel(levelID);

            this.Advance(300);// so all particles work correctly, advances a bit

            // Forces garbage collection, attempts to keep RAM use down.
            GC.Collect();
        }

        /// <summary>
        /// Stops the fan sound and hands the scene back to the level manager for unloading before
        /// collecting garbage.
        /// </summary>
        public override void Stop()
        {
            base.Stop();

            Game game = this.Game as Game;

            game.FanSound.Stop();

            game.Levels.UnloadLevel(this);

            GC.Collect();
        }

        /// <summary>
        /// Per-frame logic; distance scales pushes, decays and spins so movement follows the frame
        /// step given by the engine.
        /// </summary>
        public override void Update(Kitae.KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);

            if (this.BlackoutLayer != null)
            {
                // The blackout overlay keeps following the player even during transitions, before
                // the early return below.
                this.BlackoutLayer[0].Location = this.Player.Location;
            }

            if (this.Game.IsTransitionActive)
                return;

            Game g = game as Game;

            if (setTutorialNote)
            {
                // Hardcore mode uses its own note only when one is set; otherwise the normal
                // tutorial note is shown.
                if (g.GameMode == GameMode.Hardcore && !string.IsNullOrEmpty(this.HardcoreNote))
                    Hud.SetTutorial(this.HardcoreNote);
                else
                    Hud.SetTutorial(this.TutorialNote);

                setTutorialNote = false;
            }

            

            // Input comes from the pad of the active player, even when PC input is on, since Start
            // and the trigger are still read from it.
            Pad pad = this.Pads[g.PlayerIndex];

            // Handle camera...

            this.Cameras[0].Location = this.Player.Location;


            // Handle Background and Midground layers


                this.Background.Location = this.BackgroundOrigin + ((this.PlayerOrigin - this.Player.Location) / this.BackgroundParallax);
                // Parallax: the background moves against the player's travel, divided by
                // BackgroundParallax; with the default of 10, moving 500 units right shifts the
                // background 50 units left.
                this.Background.Y += this.BackgroundYOffset;


            // Cursor-to-player distance drives push strength, spin, and the inner and outer cursor
            // limits below.
            float currentCursorPlayerDistance = this.Player.ComputeDistanceToActor(this.Cursor);

            float thumbStickForce = pad.LeftThumbStickForce;
            Vector2 thumbStick = pad.LeftThumbStick;
            float thumbStickDegree = pad.LeftThumbStickDegrees;


            if (this.State == PlayerState.Playing)
            {
                // A brake lasts TotalBrakeTime milliseconds; afterwards the player's friction
                // returns to zero.
                if (this.IsBraking)
                {
                    this.BrakeTime += (int)gameTime.ElapsedGameTime.TotalMilliseconds;

                    if (this.BrakeTime > this.TotalBrakeTime)
                    {
                        physics.Friction = new Vector2(0f, 0f);
                        this.IsBraking = false;
                    }
                }

                // With mouse input the cursor mirrors the mouse's offset from screen center around
                // the player: on a 1280x720 screen a mouse at (740, 360) gives an offset of (-100,
                // 0), placing the cursor 100 units right of the player.
                if (g.PCInput)
                {
                    this.Cursor.Velocity = Vector2.Zero;
                    Vector2 offsetC = new Vector2(base.Game.Project.ScreenResolution.Width, base.Game.Project.ScreenResolution.Height) / 2f;
                    offsetC.X -= this.Mouse.X;
                    offsetC.Y -= this.Mouse.Y;

                    this.Cursor.Location = this.Player.Location - offsetC;
                }
                else
                {
                    // The brake glow leads the player by three frames of velocity.
                    this.BrakeGlow.Location = this.Player.Location + this.Player.VelocityVector * 3;

                    // A brake only starts if the HUD still has one to use; the emitter is stopped
                    // and started again so its effect restarts.
                    if (pad.BPressed && this.Hud.UseBrake())
                    {
                        this.BrakeTime = 0;
                        this.IsBraking = true;
                        physics.Friction = new Vector2(0.1f, 0.1f);

                        BrakeGlow.Stop();

                        BrakeGlow.Start();
                    }

                    // In Easy, and in Normal while the trigger is released, the fan cannot touch
                    // the player, so it is pushed out to ScreenInnerLock; this matches the
                    // fan-contact kill check below, which is skipped in those cases.
                    if (g.GameMode == GameMode.Easy || (g.GameMode == GameMode.Normal && pad.RightTrigger == 0))
                    {
                        if (currentCursorPlayerDistance < this.ScreenInnerLock)
                        {
                            float degreesC = this.Player.ComputeDegreesToActorEastClockwise(this.Cursor);

                            this.Track.Location = this.Player.Location;
                            this.Track.Direction = degreesC;
                            this.Track.Move(this.ScreenInnerLock);

                            this.Cursor.Location = this.Track.Location;
                        }
                    }

                    

                    // The thumbstick moves the cursor, then the player's velocity is added so the
                    // cursor keeps its offset while the player flies.
                    this.Cursor.Push(thumbStickDegree, thumbStickForce * distance );

                    this.Cursor.Location += this.Player.VelocityVector;
                    
                }
            }

            float degree;

            // Direction from cursor to player; the fan sprite is turned to face it and the player
            // is pushed along it.
            degree = this.Cursor.ComputeDegreesToActorEastClockwise(this.Player);
            this.Cursor.RotationDegrees = degree + 90;

            
            // Fan spin: idle speed 3 plus FanAcceleration; with FanAcceleration at 8 it decays to
            // 7.28 on the next frame.
            this.Cursor.Animations["Rotate"].Speed = 3 + FanAcceleration;
            this.FanAcceleration *= 0.91f;

            // The goal is tinted white once enough orbs are collected and red before that.
            if (this.Hud.HasCollectedEnoughSun)
            {
                this.Goal.Color = Color.White;
            }
            else
            {
                this.Goal.Color = Color.Red;
            }


            switch (this.State)
            {
                case PlayerState.Playing:

                    // Start flushes the pad so the press does not reach the pause menu, then
                    // disables this scene and stops the frame.
                    if (pad.StartPressed)
                    {
                        pad.Flush();
                        this.Pause.Activate();
                        // actives pause menu..
                        this.Enabled = false;
                        return;
                    }

                    // In game update logic here
                    float rt = pad.RightTrigger;

                    // On PC the held left mouse button replaces the trigger as full or zero
                    // thrust.
                    if (g.PCInput)
                        rt = this.Mouse.LeftButtonHeld ? 1 : 0;

                    this.FanAcceleration += rt * 8;

                    // Thrust falls off with distance: at trigger 1, cursor 100 units away and
                    // CursorPushDivisor 4, the push is 1 / (100 / 4) = 0.04 times distance.
                    if (rt > 0.2f)
                    {
                        this.Player.Push(degree, (rt / (currentCursorPlayerDistance / CursorPushDivisor)) * distance);

                        // Spin from thrust: at trigger 1 and distance 100, 1 / (100 / 5) = 0.05,
                        // sign set by which side of the cursor the player is on, then divided by
                        // distance / 100 (here 1), scaled by the frame step, and the total spin
                        // held to ±5 degrees.
                        float xVel = rt / (currentCursorPlayerDistance / 5);

                        if (this.Player.X < this.Cursor.X)
                            xVel = -xVel;

                        xVel /= (currentCursorPlayerDistance / 100);

                        xVel *= distance;

                        this.Player.RotationVelocityDegrees = (this.Player.RotationVelocityDegrees + xVel).Clamp(-5, 5);

                    }

                    // Spin loses 2% per unit of frame distance whether or not the fan is firing.
                    float rotationDecay = 0.02f * distance;

                    this.Player.RotationVelocityDegrees = this.Player.RotationVelocityDegrees * (1f - rotationDecay);

                    if (!g.PCInput)
                    {
                        // Gamepad cursors are pulled back onto the ScreenLock circle when they
                        // drift more than 250 units from the player.
                        if (currentCursorPlayerDistance > this.ScreenLock)
                        {
                            float degreesC = this.Player.ComputeDegreesToActorEastClockwise(this.Cursor);

                            this.Track.Location = this.Player.Location;
                            this.Track.Direction = degreesC;
                            this.Track.Move(this.ScreenLock);

                            this.Cursor.Location = this.Track.Location;
                        }
                    }

                    //Handle Wind Stuff
                    if (this.WindLayer != null)
                    {
                        // Velocity scale from friction zones; it stays 0 when no friction zone is
                        // touched, and then the velocity is left alone.
                        float velDecay = 0f;

                        for (int i = 0; i < this.WindLayer.Actors.Count; i++)
                        {
                            Actor a = this.WindLayer.Actors[i];

                            if (a.CollideSimple(this.Player))
                            {
                                if (a.Attributes.ContainsKey("Friction"))
                                {
                                    // A zone with a Friction attribute slows instead of pushing:
                                    // Friction 0.05 at distance 1 gives a factor of 0.95; if
                                    // several friction zones overlap, the last one in the layer
                                    // wins.
                                    velDecay = 1f - (a.Attributes.Get("Friction", 0f) * distance);
                                }
                                else
                                {
                                    // Other wind zones push along their own rotation with Force
                                    // (default 0.001) and add spin of that same size, negative for
                                    // angles between 90 and 275 degrees.
                                    float strength = a.Attributes.Get("Force", 0.001f);
                                    float degrees = a.RotationDegrees;

                                    this.Player.Push(degrees, strength * distance);

                                    float rot = 0f;

                                    if (degrees > 90 && degrees < 275)
                                        rot = -strength;
                                    else
                                        rot = strength;

                                    rot *= distance;

                                    this.Player.RotationVelocityDegrees = (this.Player.RotationVelocityDegrees + rot).Clamp(-5, 5);
                                }
                            }
                        }

                        // The friction factor is applied once, after all zones are checked.
                        if (velDecay > 0f)
                            this.Player.Velocity *= velDecay;
                    }

                    // see if the player collided with any orbs of sun
                    foreach (Actor a in this.Orbs.Actors)
                    {
                        // Each collected orb spawns two halos and one glow at its position, each
                        // growing at a different rate and fading until culled.
                        if (this.Player.CollideSimple(a))
                        {
                            SpriteActor b = this.Halo.DeepCopy() as SpriteActor;
                            b.Scale = new Vector2(0.01f, 0.01f);
                            b.ScaleVelocity = new Vector2(0.02f, 0.02f);
                            b.Controllers.Add(new ColorController(-0.007f, 0f, 0f, 0f));
                            b.Controllers.Add(new AlphaCullController(0f, 1f));
                            b.Location = a.Location;
                            this.GlowLayer.Actors.Add(b);

                            b = this.Halo.DeepCopy() as SpriteActor;
                            b.Scale = new Vector2(0.01f, 0.01f);
                            b.ScaleVelocity = new Vector2(0.01f, 0.01f);
                            b.Controllers.Add(new ColorController(-0.007f, 0f, 0f, 0f));
                            b.Controllers.Add(new AlphaCullController(0f, 1f));
                            b.Location = a.Location;
                            this.GlowLayer.Actors.Add(b);

                            b = this.Glow.DeepCopy() as SpriteActor;
                            b.Scale = new Vector2(0.01f, 0.01f);
                            b.ScaleVelocity = new Vector2(0.1f, 0.1f);
                            b.Controllers.Add(new ColorController(-0.007f, 0f, 0f, 0f));
                            b.Controllers.Add(new AlphaCullController(0f, 1f));
                            b.Location = a.Location;
                            this.GlowLayer.Actors.Add(b);

                            // The orb is removed, its sound plays at the current pitch, the pitch
                            // rises for the next orb, and the HUD count goes up.
                            a.Remove();
                            this.SunshineSound.Play(0.7f, this.CurrentPitch, 0.0f);
                            this.CurrentPitch += this.PitchIncrease;

                            this.Hud.Collect();
                        }
                    }

                    if (this.MidgroundLayer != null)
                    {
                        // Midground is checked before the foreground; a true result means the
                        // level was won or the player died, so the frame stops.
                        if (this.CollideLayer(this.MidgroundLayer, gameTime))
                            return;
                    }

                    if (this.CollideLayer(this.ForegroundLayer, gameTime))
                        return;

                    // handle outer space and such..
                    if (this.State == PlayerState.Playing)
                    {
                        // A timeout kills with the out-of-time flag; otherwise fan contact is
                        // fatal only outside the two fan-safe cases, Easy and Normal with the
                        // trigger released.
                        if (this.Hud.IsOutOfTime)
                        {
                            // must die now
                            this.Kill(true);
                        }
                        else if (g.GameMode == GameMode.Easy)
                        {

                        }
                        else if (g.GameMode == GameMode.Normal && pad.RightTrigger == 0)
                        {

                        }
                        else
                        {
                            // see if the fan collided with the player
                            if (this.Player.CollideSimple(this.Cursor))
                            {
                                this.Kill(false);
                            }
                        }
                    }

                    // Petals are only spawned while playing.
                    this.CreatePetels(gameTime, distance);
                    break;
                case PlayerState.LockedAtStart:
                    {
                        // Before launch, a trigger past 0.1 or a mouse click starts the clock and
                        // attaches physics; the rest of this frame is skipped.
                        float rt = pad.RightTrigger;

                        if (rt > 0.1 || this.Mouse.LeftButtonPressed)
                        {
                            this.State = PlayerState.Playing;

                            this.Hud.ClearTutorial();
                            this.Hud.StartTiming();
                            this.Player.Controllers.Add(this.physics);
                            return;
                        }

                        // While locked, the cursor is kept between the ScreenInnerLock and
                        // ScreenLock radii around the player.
                        if (currentCursorPlayerDistance < this.ScreenInnerLock)
                        {
                            float degreesC = this.Player.ComputeDegreesToActorEastClockwise(this.Cursor);

                            this.Track.Location = this.Player.Location;
                            this.Track.Direction = degreesC;
                            this.Track.Move(this.ScreenInnerLock);

                            this.Cursor.Location = this.Track.Location;
                        }

                        this.Cursor.Push(thumbStickDegree, thumbStickForce * distance);

                        this.Cursor.Location += this.Player.VelocityVector;

                        // Distance is measured again because the push and velocity step above
                        // moved the cursor.
                        currentCursorPlayerDistance = this.Player.ComputeDistanceToActor(this.Cursor);

                        if (currentCursorPlayerDistance > this.ScreenLock)
                        {
                            float degreesC = this.Player.ComputeDegreesToActorEastClockwise(this.Cursor);

                            this.Track.Location = this.Player.Location;
                            this.Track.Direction = degreesC;
                            this.Track.Move(this.ScreenLock);

                            this.Cursor.Location = this.Track.Location;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Callback given to the petal pools for each new copy: it adds a steady alpha fade,
        /// culling once the alpha is used up, and its own physics world.
        /// </summary>
        public void PetelAfterCopy(Actor actor)
        {
            actor.Controllers.Add(new AlphaAdjustController(-0.035f));
            actor.Controllers.Add(new AlphaCullController());
            actor.Controllers.Add(new SimplePhysicsController(new World(0.04f, 0f, 0)));
        }

        /// <summary>
        /// Milliseconds since the last petal; it only grows while the player's force is above 3.
        /// </summary>
        double petelTime = 0;
        double petelTotalTime = 0;
        ActorPool[] petels = null;

        /// <summary>
        /// Spawns a petal at intervals that shorten as the player's force rises, and keeps the
        /// player drawn in front of the petals.
        /// </summary>
        public void CreatePetels(GameTime gameTime, float distance)
        {
            // The pools are built on first use, one for each of the Petel1 to Petel5 sprites.
            if (petels == null)
            {
                petels = new ActorPool[totalPetels];

                for (int i = 0; i < totalPetels; i++)
                {
                    SpriteActor sprite = this.Game.FindActor(@"@MiscGraphics\Petel" + (i + 1).ToString()).DeepCopy() as SpriteActor;

                    petels[i] = new ActorPool(15, 15, sprite, true, PetelAfterCopy);
                }
            }

            double force = Player.Force;

            if (force > 3)
            {
                // Spawn interval: 50 ms plus 500 - 50 × force clamped to 0..500, so force 4 gives
                // 350 ms and any force of 10 or more gives 50 ms.
                this.petelTotalTime = 50 + (500 - (force * 50)).Clamp(0.0, 500.0);
                this.petelTime += gameTime.ElapsedGameTime.TotalMilliseconds;

                if (this.petelTime > this.petelTotalTime)
                {
                    this.petelTime = 0;
                    ActorPool petel = this.petels[Mathematics.Random.Next(0, 5)];
                    // The chosen pool is cleaned up before New; a null from New skips this petal.
                    petel.CleanUp();
                    SpriteActor sprite = petel.New() as SpriteActor;

                    if (sprite != null)
                    {
                        sprite.Color = Color.White;
                        sprite.RotationDegrees = Mathematics.RandomFloat(0f, 360f);
                        sprite.RotationVelocityDegrees = Mathematics.RandomFloat(-12f, 12f);
                        sprite.Scale = Mathematics.RandomScale(0.6f, 1f);
                        sprite.Location = Player.Location + Mathematics.RandomVector(-25, 25, -25, 25);
                        // New petals drift along the player's heading at a third of the player's
                        // force.
                        sprite.Push(Player.DirectionDegrees, (float)force / 3f);
                        this.GameLayer.Actors.Add(sprite);
                    }
                }
            }

            // Runs on every call, even when no petal spawns, so the player stays drawn above them.
            Player.BringToFront();
        }

        /// <summary>
        /// Puts every switch in the foreground back to off: off tint, string attributes Switched
        /// "false" and Time "0", and the target actor named in its Switch attribute solid and
        /// opaque again.
        /// </summary>
        public void ResetSwitches()
        {
            foreach (Actor a in this.ForegroundLayer.Actors)
            {
                if (a.Attributes != null && a.Attributes.ContainsKey("Switch"))
                {
                    (a as SpriteActor).Color = this.switchOff;

                    a.Attributes["Switched"] = "false";
                    a.Attributes["Time"] = "0";

                    string switchName = a.Attributes["Switch"];
                    // The target is looked up by name in the foreground layer and cast without a
                    // check, so each Switch attribute must name a sprite there.
                    SpriteActor switchedActor = this.ForegroundLayer.Actors[switchName] as SpriteActor;
                    switchedActor.Alpha = 1f;
                    switchedActor.CollisionDetection = CollisionDetectionType.Pixel;
                }
            }
        }

        /// <summary>
        /// Updates switch timers and resolves the player's collisions with every actor of the
        /// layer; returns true only when the level ends by win, secret win or death.
        /// </summary>
        public bool CollideLayer(Layer layer, GameTime gameTime)
        {
            foreach (Actor a in layer.Actors)
            {
                SpriteActor switchActor = null;

                bool switched = false;

                int totalTimeOn = 0;

                int time = 0;

                bool isSwitchActor = false;

                // Switch state lives in the actor's attributes; the target is looked up in the
                // layer passed in.
                if (a.Attributes != null && a.Attributes.ContainsKey("Switch"))
                {
                    string switchName = a.Attributes.Get<string >("Switch", "");
                    switchActor = layer.Actors[switchName] as SpriteActor;
                    switched = a.Attributes.Get<bool>("Switched", false);

                    totalTimeOn = a.Attributes.Get<int>("TotalTime", 0);

                    time = a.Attributes.Get<int>("Time", 0);

                    isSwitchActor = true;

                    if (switched)
                    {
                        // Switches with a TotalTime above zero turn themselves off after that many
                        // milliseconds; with TotalTime 3000 and 16 ms frames, that takes about 188
                        // frames.
                        if (totalTimeOn > 0)
                        {
                            time += (int)gameTime.ElapsedGameTime.TotalMilliseconds;

                            if (time > totalTimeOn) // turn switch off after certain amount of time
                            {
                                (this.Game as Game).PlaySound("SwitchOff");

                                (a as SpriteActor).Color = this.switchOff;
                                time = 0;
                                a.Attributes["Switched"] = "false";

                                switchActor.Alpha = 1f;
                                switchActor.CollisionDetection = CollisionDetectionType.Pixel;
                            }

                            // The timer is written back every frame the switch is on, because the
                            // state is only kept in the attributes.
                            a.Attributes["Time"] = time.ToString();
                        }
                    }
                }

                CollisionResult result = this.Player.Collide(a);

                if (result.Collided)
                {
                    // Touching a switch never kills; an off switch turns on, and its target goes
                    // 30% transparent with collision detection set to none.
                    if (isSwitchActor)
                    {
                        if (!switched)
                        {
                            a.Attributes["Switched"] = "true";
                            a.Attributes["Time"] = "0";

                            (a as SpriteActor).Color = this.switchOn;

                            switchActor.Alpha = 0.3f;
                            switchActor.CollisionDetection = CollisionDetectionType.None;

                            (this.Game as Game).PlaySound("SwitchOn");
                        }
                    }
                    else
                    {

                        // Touching the goal without enough orbs does nothing and the loop goes on
                        // to the next actor.
                        if (a.Name == "Goal")
                        {
                            // only win if has enough..
                            if (this.Hud.HasCollectedEnoughSun)
                            {
                                this.Win();
                                return true;
                            }
                        }
                        else if (a.Name == "SecretGoalMarker")
                        {
                            this.SecretWin();

                            return true;
                        }
                        else
                        {
                            // Any other actor the player collides with is fatal.
                            this.Kill(false);

                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Freezes the player, ends timing and hands off to the level manager's secret level
        /// instead of the completion screen.
        /// </summary>
        public void SecretWin()
        {
            Game g = this.Game as Game;

            this.Player.Controllers.Clear();
            this.Player.Velocity = Vector2.Zero;

            // Transition to win screen..
            this.State = PlayerState.LevelComplete;

            this.Hud.StopTiming();
            g.Levels.GotoSecretLevel(this);
        }


        /// <summary>
        /// Freezes the player, records the result for the completion screen, unlocks the next
        /// level, plays the win sound, saves level data and adds a glow burst.
        /// </summary>
        public void Win()
        {
            Game g = this.Game as Game;

            this.Player.Controllers.Clear();
            this.Player.Velocity = Vector2.Zero;

            // Transition to win screen..
            this.State = PlayerState.LevelComplete;

            this.Hud.StopTiming();

            g.PunchActor(this.Player, this.GlowLayer);

            
            LevelComplete.LevelTime = this.Hud.ClockTime;
            // Read before SetRecord below, so it shows whether a record existed before this run.
            LevelComplete.FirstComplete = g.ActiveLevelData.PlayerRecord == 0;

            // Easy runs never set a record; other modes try to, and Hardcore also marks the level
            // as beaten on Hardcore.
            if (g.GameMode == GameMode.Easy)
            {
                LevelComplete.BeatenRecord = false;
            }
            else
            {
                LevelComplete.BeatenRecord = g.ActiveLevelData.SetRecord(this.Hud.ClockTime);

                if (g.GameMode == GameMode.Hardcore)
                    g.Levels.HardData.Data[g.Levels.LevelIndex].BeatenOnHardcore = true;
            }

            LevelComplete.Activate();

            int levelID = g.Levels.LevelIndex;

            levelID++;

            // Unlocks the next index if it is below 60; in trial only indices below 5 unlock, so
            // finishing index 3 unlocks 4 but finishing index 4 unlocks nothing.
            if (levelID < 60)
            {
                if (levelID < 5 || !g.IsTrial)
                {
                    g.Levels.LevelData.Data[levelID].Locked = false;
                }
            }

            if (g.GameMode == GameMode.Easy)
            {
                g.PlaySound("Win");
            }
            else 
            {
                // The record sound needs both a new record and HasBeatenWellaTo; Easy always plays
                // the plain win sound.
                if (LevelComplete.BeatenRecord && g.ActiveLevelData.HasBeatenWellaTo)
                {
                    g.PlaySound("WinRecord");
                }
                else
                {
                    g.PlaySound("Win");
                }
            }

            g.Levels.SaveLevelData();

            SpriteActor b = this.Glow.DeepCopy() as SpriteActor;
            b.Scale = new Vector2(0.01f, 0.01f);
            b.ScaleVelocity = new Vector2(0.1f, 0.1f);
            b.Controllers.Add(new ColorController(-2f, 0f, 0f, 0f));
            b.Controllers.Add(new AlphaCullController(0f, 1f));
            b.Location = this.Player.Location;
            this.GlowLayer.Actors.Add(b);
        }

        /// <summary>
        /// Ends the attempt: outOfTime tells the death scene whether the time limit caused it.
        /// </summary>
        public void Kill(bool outOfTime)
        {
            Game g = this.Game as Game;

            g.DeathScene.TimeOut = outOfTime;

            this.Player.Controllers.Clear();
            this.Player.Velocity = Vector2.Zero;
            // The player is removed at once; its last location is still read below to place the
            // death emitter.
            this.Player.RemoveImmediate();

            this.State = PlayerState.Dead;


            this.Hud.StopTiming();

            g.PlaySound("Death");

            // The death emitter comes from the name in the PlayerDeath attribute and removes
            // itself once finished.
            EmitterActor e = this.Game.FindActor(this.PlayerActorDeathName).ShallowCopy() as EmitterActor;
            e.RemoveOnComplete = true;
            e.Location = this.Player.Location;
            this.GameLayer.Actors.Add(e);
            e.Start();

            // Full-strength rumble on both motors for 0.4 seconds.
            this.Pads[g.PlayerIndex].Vibrate(1f, 1f, TimeSpan.FromSeconds(0.4f));

            this.Game.Modules["Levels"].Scenes["Death"].Activate();


            this.Cameras[0].Shake(ShakeType.ScreenCenter, 8f, 0f, 1000);
        }
    }
}
