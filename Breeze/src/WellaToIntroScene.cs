/*
 * Plays a rainy intro. The scene fades in with looping rain sound, scrolls a city view sideways
 * with parallax, fires one thunder clap and lightning flash, then transitions to the KitaeIntro
 * scene. Update drives a small state machine and spawns and removes rain drops every call, and an
 * A press on any pad skips ahead through TransitionOut. Start subscribes two one-shot handlers:
 * the fade-complete one starts scrolling, and the transition-complete one calls Stop, which clears
 * the rain and releases the scene's graphics and sounds.
 */
using System;
using System.Linq;
using Kitae;
using Kitae.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Breeze
{
    public class WellaToIntroScene : Scene
    {
        private State state;
        private SpriteActor rain;
        private Layer rainLayer;
        private SoundInstance rainSound;
        private SoundInstance thunder;
        private SpriteActor sheetLightning;
        /// <summary>
        /// Horizontal city offset for scroll progress 0 to 1, ending 5376 pixels to the left.
        /// </summary>
        private FloatRange cityScroll = new FloatRange(0f, -5376f, InterpolationMethod.EaseOutLinear);
        /// <summary>
        /// Shared by the physics controller of every rain drop.
        /// </summary>
        private World worldGravity = new World(0.04f, 0f, 0f);

        private float sheetLightningAmount;

        /// <summary>
        /// Lightning alpha runs from 0.8 down to 0 as sheetLightningAmount climbs by 0.016 per
        /// update, which takes about 63 updates.
        /// </summary>
        private FloatRange sheetLightningRange = new FloatRange(0.8f, 0f, InterpolationMethod.EaseOutLinear);
        private float sheetLightningFadeSpeed = 0.016f;

        private float speed = 0.002f;
        /// <summary>
        /// Milliseconds of real time spent in Waiting before leaving automatically.
        /// </summary>
        private int waitUntil = 3500;
        /// <summary>
        /// Milliseconds of game time after Start before the single thunder clap.
        /// </summary>
        private int thunderTimeOut = 4000;
        private bool lightningFired;
        private TimeSpan fadeInTime = new TimeSpan(0, 0, 0, 0, 1250);
        private TimeSpan transitionOutTime = new TimeSpan(0, 0, 3);
        private float cityShift;
        private int waitTime;
        private int thunderTimer;
        private Vector2 offset;

        public override void Load()
        {
            rainLayer = this["Rain"];
            rain = Game.FindActor(@"@KitaeWellaTo\WellaToIntroRain") as SpriteActor;
            rainSound = Game.FindSound("Rain").CreateInstance();
            thunder = Game.FindSound("Thunder").CreateInstance();
            sheetLightning = this["Foreground"]["Lightning"] as SpriteActor;
        }

        /// <summary>
        /// Each drop is a copy of the rain template placed at a random point in area, with alpha
        /// 0.5 to 1 and a starting push of force 4 to 6 at 85 to 110 degrees. It then gets a
        /// physics controller using worldGravity and a RotateToDirectionController with a -90
        /// offset.
        /// </summary>
        public void CreateRainParticles(int count, RectangleF area)
        {
            for (int i = 0; i < count; i++)
            {
                var R = rain.DeepCopy(false) as SpriteActor;
                R.Location = Mathematics.RandomVectorWithin(area);
                R.Alpha = Mathematics.RandomFloat(0.5f, 1f);
                R.Push(Mathematics.RandomFloat(85f, 110f), Mathematics.RandomFloat(4f, 6f));
                var PC = new SimplePhysicsController(worldGravity);
                R.Controllers.Add(PC);
                var RC = new RotateToDirectionController(-90f);
                R.Controllers.Add(RC);
                rainLayer.Actors.Add(R);
            }
        }

        public override void Start()
        {
            state = State.FadingIn;
            Enabled = true;
            Visible = true;
            FadeComplete += new EventHandler(WellaToIntroScene_FadeComplete);
            // Both handlers remove themselves the first time they run, so each fires once per
            // Start.
            Game.TransitionComplete+=new EventHandler(Game_TransitionComplete);
            FadeIn(InterpolationMethod.EaseInOutQuad, fadeInTime);
            rainSound.IsLooped = true;
            rainSound.FadeInPlay(InterpolationMethod.EaseOutLinear, new TimeSpan(0, 0, 0, 0, 1500));
            thunderTimer = 0;
        }

        void Game_TransitionComplete(object sender, EventArgs e)
        {
            // Removing a new delegate for the same method and target detaches the handler added in
            // Start.
            Game.TransitionComplete-=new EventHandler(Game_TransitionComplete);
            Stop();
        }

        void WellaToIntroScene_FadeComplete(object sender, EventArgs e)
        {
            FadeComplete -= new EventHandler(WellaToIntroScene_FadeComplete);
            // If the player skipped during the fade, a transition is already running and state is
            // FadingOut, so scrolling is not started.
            if (!Game.IsTransitionActive)
                state = State.Scrolling;
        }

        public override void Stop()
        {
            // Stop clears this scene's rain drops, releases its tile graphics and disposes the
            // rain sounds; thunder is stopped before it is disposed.
            Enabled = false;
            Visible = false;
            rainLayer.Actors.Clear();
            Parent.Graphics["WellaToIntroBackgroundTiles"].Release();
            Parent.Graphics["WellaToIntroCityTiles"].Release();
            Parent.Graphics["WellaToIntroMisc"].Release();
            rainSound.Dispose();
            Parent.Sounds["Rain"].Dispose();
            Parent.Sounds.Remove(Parent.Sounds["Rain"]);

            if (thunder != null)
            {
                thunder.Stop();
                thunder.Dispose();
            }
        }

        public override void Update(KitaeGame game, GameTime gameTime, float distance)
        {
            base.Update(game, gameTime, distance);
            if (!Enabled)
                return;

            // Three drops spawn on every update, in a strip 1680 pixels wide just above the top
            // edge.
            CreateRainParticles(3, new RectangleF(0f, -20f, 1680f, 10f));

            if (!Game.IsTransitionActive)
            {
                // Only checked when no transition is running, so a second press cannot start
                // TransitionOut again.
                foreach (var pad in Pads)
                    if (pad.APressed)
                    {
                        pad.Flush();
                        TransitionOut();
                        break;
                    }
            }

            switch (state)
            {
                case State.FadingIn:
                // Scrolling also runs during the fade-in. The offset is sampled before and after
                // advancing cityShift, and only the difference is applied, split by layer for
                // parallax: the city moves the full amount, rain two thirds and sky half. Once
                // cityShift passes 1 the state becomes Waiting without applying that last step.
                case State.Scrolling:
                    var currentOffset = new Vector2(cityScroll.Interpolate(cityShift), 0f);
                    cityShift += speed * distance;
                    if (cityShift > 1)
                    {
                        state = State.Waiting;
                        break;
                    }

                    offset = new Vector2(cityScroll.Interpolate(cityShift), 0f);
                    var movement = offset - currentOffset;
                    this["Sky"].OffsetAll(movement / 2);
                    this["Rain"].OffsetAll(movement / 1.5f);
                    this["City"].OffsetAll(movement);
                    break;
                case State.Waiting:
                    // Waiting counts real elapsed time, unlike the thunder timer, which uses game
                    // time.
                    waitTime += (int)gameTime.ElapsedRealTime.TotalMilliseconds;
                    if (waitTime > waitUntil && !Game.IsTransitionActive)
                    {
                        TransitionOut();
                    }
                    break;
            }

            // A snapshot array is iterated so drops below y 530 can be removed from the layer
            // during the loop.
            foreach (var item in rainLayer.Actors.ToArray())
            {
                var drop = item as SpriteActor;
                if (drop.Y > 530)
                    drop.RemoveImmediate();
            }

            thunderTimer += (int)gameTime.ElapsedGameTime.TotalMilliseconds;
            // The clap is held back while a transition runs, and lightningFired makes it play only
            // once.
            if (!Game.IsTransitionActive && thunderTimer > thunderTimeOut)
            {
                if (!lightningFired)
                {
                    thunder.Play();
                    lightningFired = true;
                }
            }

            if (lightningFired)
            {
                if (sheetLightningAmount < 1.0f)
                {
                    sheetLightning.Alpha = sheetLightningRange.Interpolate(sheetLightningAmount);
                    sheetLightningAmount += sheetLightningFadeSpeed;
                }
            }
        }

        public void TransitionOut()
        {
            // FadingOut has no case in Update, so scrolling and waiting stop. The KitaeIntro scene
            // is started before the 3 second transition begins, and the rain sound fades out over
            // the same time.
            state = State.FadingOut;
            var module = Game.Modules["KitaeIntro"];
            var R = module.Scenes["KitaeIntro"] as KitaeIntroScene;
            R.Start();
            var T = Game as Game;
            T.StartTransition(this, R, transitionOutTime, InterpolationMethod.EaseOutLinear, T.Transitions[1], T.Buffer);
            rainSound.FadeOutDispose(InterpolationMethod.EaseOutQuad, transitionOutTime);
        }

        private enum State
        {
            FadingIn,
            Scrolling,
            Waiting,
            FadingOut
        }
    }
}
