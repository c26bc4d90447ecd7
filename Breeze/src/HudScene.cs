/*
 * Runs the in-level HUD: the countdown clock, the sun counter, up to five air brake icons and the
 * tutorial overlay showing the level name, records and stars. The level code drives it by calling
 * SetTime and StartTiming or StopTiming, ResetSunRequired and Collect, UseBrake and SetTutorial or
 * ClearTutorial, and reading IsOutOfTime, HasCollectedEnoughSun and ClockTime. Update only counts
 * down while timing is on and refreshes the text every frame, and does nothing while a transition
 * is active. The fade direction field tells the fade-complete handler whether to hide the overlay.
 */
using System;
using System.Linq;
using Kitae;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Kitae.Controllers;
using Kitae.Effects;

namespace Breeze
{
    public class HudScene : Scene
    {
        TextActor note;
        SpriteActor tutorialBack;
        SpriteActor noteIcon;
        TextActor time;
        TextActor sun;
        FadeDirection fadeDirection = FadeDirection.FadeIn;
        SpriteActor sunShine;
        Layer tutorialOverlay;

        TextActor record;
        TextActor wellaToRecord;
        TextActor levelName;

        SpriteActor star1;
        SpriteActor star2;

        SpriteActor[] breaks;
        TextActor brakesText;

        int sunRequired;
        int sunCollected;

        bool timing = false;
        TimeSpan timeLeft;
        TimeSpan timeInitial;
        int memberBrakes;

        /// <summary>
        /// Elapsed time rounded to one decimal by formatting and parsing with the invariant
        /// culture: 30 s initial and 17.46 s left gives 12.54, which becomes 12.5.
        /// </summary>
        public float ClockTime
        {
            get 
            {
                return float.Parse(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", (timeInitial - timeLeft).TotalSeconds), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public int Brakes
        {
            get
            {
                return memberBrakes;
            }

            set
            {
                // Clamped to 0 through 5, matching the five brake icons.
                memberBrakes = Kitae.Mathematics.Clamp(value, 0, 5);
            }
        }

        public override void Load() 
        {
            base.Load();
            tutorialOverlay = this["TutorialOverlay"];
            note = tutorialOverlay["TutorialNote"] as TextActor;
            tutorialBack = tutorialOverlay["TutorialBack"] as SpriteActor;
            noteIcon = tutorialOverlay["TutorialNoteIcon"] as SpriteActor;
            star1 = tutorialOverlay["Star1"] as SpriteActor;
            star2 = tutorialOverlay["Star2"] as SpriteActor;
            record = tutorialOverlay["Record"] as TextActor;
            wellaToRecord = tutorialOverlay["WellaToRecord"] as TextActor;
            levelName = tutorialOverlay["LevelName"] as TextActor;
            time = this["HUD"]["Time"] as TextActor;
            sunShine = this["Blend"]["Sunshine"] as SpriteActor;
            sun = this["HUD"]["Sun"] as TextActor;
            tutorialOverlay.FadeComplete += new EventHandler(tutorialOverlay_FadeComplete);
            breaks = new SpriteActor[] {
                this["HUD"]["AirBrake1"] as SpriteActor,
                this["HUD"]["AirBrake2"] as SpriteActor,
                this["HUD"]["AirBrake3"] as SpriteActor,
                this["HUD"]["AirBrake4"] as SpriteActor,
                this["HUD"]["AirBrake5"] as SpriteActor
            };
            brakesText = this["HUD"]["BrakesText"] as TextActor;
        }

        /// <summary>
        /// The overlay only deactivates at the end of a fade out; the end of a fade in leaves it
        /// shown.
        /// </summary>
        void tutorialOverlay_FadeComplete(object sender, EventArgs e)
        {
            if (fadeDirection == FadeDirection.FadeOut)
                tutorialOverlay.Deactivate();
        }

        public override void Start()
        {
            base.Start();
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

            // A note that has controllers and has faded to zero alpha is deactivated.
            if (note.Enabled && note.Controllers.Count > 0 && note.Alpha == 0f)
            {
                note.Deactivate();
            }

            if (timing)
            {
                timeLeft -= gameTime.ElapsedGameTime;

                // Clamped at zero so IsOutOfTime turns true and the display never shows more than
                // the full time.
                if (timeLeft < TimeSpan.Zero)
                    timeLeft = TimeSpan.Zero;
            }

            time.Text = String.Format("Time: {0:0.0}s / {1:0.0}s", timeInitial.TotalSeconds, (timeInitial - timeLeft).TotalSeconds);
            sun.Text = String.Format("Sun: {0} / {1}", sunCollected, sunRequired);

            if (brakesText.Visible)
            {
                for (int i = 0; i < breaks.Length; i++)
                {
                    // With 3 brakes, icons 0 to 2 show at full alpha and icons 3 and 4 at 0.2.
                    breaks[i].Alpha = (Brakes > i ? 1f : 0.2f);
                }
            }
        }

        /// <summary>
        /// Decrements first, so breaks[Brakes] is the icon just spent: with 5 brakes it copies icon
        /// 4. The copy fades and grows on the Blend layer; with no brakes left nothing happens and
        /// false is returned.
        /// </summary>
        public bool UseBrake()
        {
            if (memberBrakes > 0)
            {
                Brakes--;
                var brake = breaks[Brakes].DeepCopy() as SpriteActor;
                brake.Alpha = 1;
                brake.Controllers.Add(new AlphaAdjustController(-0.02f));
                brake.Controllers.Add(new AlphaCullController());
                brake.ScaleVelocity = new Vector2(0.02f, 0.02f);
                this["Blend"].Actors.Add(brake);
                (Game as Game).PlaySound("AirBrake");
                return true;
            }
            return false;
        }

        public void SetBrakesVisibility(bool visible)
        {
            foreach (var brake in breaks)
            {
                brake.Visible = visible;
            }
            brakesText.Visible = visible;
        }

        /// <summary>
        /// Resets both totals and stops the clock, so StartTiming must be called to begin counting
        /// down.
        /// </summary>
        public void SetTime(TimeSpan span)
        {
            timeInitial = span;
            timeLeft = span;
            timing = false;
        }

        public void StopTiming()
        {
            timing = false;
        }

        public void StartTiming()
        {
            timing = true;
        }

        public bool IsOutOfTime
        {
            get
            {
                return (timeLeft <= TimeSpan.Zero);
            }
        }

        public bool HasCollectedEnoughSun
        {
            get
            {
                return sunCollected >= sunRequired;
            }
        }

        public void SetTutorial(string tutorialNote)
        {
            var game = Game as Game;

            noteIcon.Activate();

            // An empty note falls back to the default start prompt.
            if (String.IsNullOrEmpty(tutorialNote))
            {
                tutorialNote = "Press RIGHT TRIGGER to begin.";
            }

            if (String.IsNullOrEmpty(tutorialNote))
            {
                tutorialOverlay.Deactivate();
                return;
            }
            else
            {
                tutorialOverlay.Activate();
                fadeDirection = FadeDirection.FadeIn;
                tutorialOverlay.FadeIn(InterpolationMethod.Linear, TimeSpan.FromSeconds(0.2f));
                note.Text = tutorialNote;
                // Centers the note across the render width, then scales the backing so its height
                // is the note height plus 20, and puts the icon 105 to the left of the note.
                note.Center(0, 0, Game.Project.RenderResolution.Width, 1, true, false);
                tutorialBack.ScaleY = (note.ScaledRectangle.Height + 20) / tutorialBack.IdentityRectangle.Height;
                noteIcon.X = note.ScaledRectangle.X - 105;

                var data = game.ActiveLevelData;

                // Level numbers are one-based and two digits, and line breaks in the level name
                // are removed.
                levelName.Text = String.Format("Level {0:00} - {1}", game.Levels.LevelIndex + 1, game.Levels.ActiveLevel.LevelName.Replace("\r\n", ""));
                levelName.Center(0, 0, Game.Project.RenderResolution.Width, 1, true, false);

                // A record of zero means none set yet, so dashes are shown.
                if (data.PlayerRecord != 0)
                    record.Text = String.Format("Your Record: {0:0.0}s", data.PlayerRecord);
                else
                    record.Text = String.Format("Your Record: ----");

                wellaToRecord.Text = String.Format("WellaTo Record: {0:0.0}s", data.WellaToRecord);

                if (data.HasBeatenWellaTo)
                {
                        star1.Visible = true;
                        star2.Visible = true;
                }

                else
                {
                        star1.Visible = false;
                        star2.Visible = false;
                }

                // A single-line note hides the icon and stays centered; a multi-line note keeps
                // the icon and shifts both right by 65.
                if (!tutorialNote.Contains("\n"))
                {
                    noteIcon.Deactivate();

                    return;
                }

                noteIcon.X += 65;
                note.X += 65;
            }
        }

        /// <summary>
        /// A requirement of zero hides the sun counter and sunshine, and HasCollectedEnoughSun is
        /// true at once.
        /// </summary>
        public void ResetSunRequired(int required)
        {
            sunCollected = 0;
            sunRequired = required;
            if (required == 0)
            {
                sun.Deactivate();
                sunShine.Deactivate();
            }
            else
            {
                sun.Activate();
                sunShine.Activate();
            }
        }

        public void Collect()
        {
            sunCollected ++;
        }

        /// <summary>
        /// Only fades when the overlay is on; setting FadeOut first lets the fade-complete handler
        /// deactivate it afterwards.
        /// </summary>
        public void ClearTutorial()
        {
            if (tutorialOverlay.Enabled)
            {
                fadeDirection = FadeDirection.FadeOut;
                tutorialOverlay.FadeOut(InterpolationMethod.Linear, TimeSpan.FromSeconds(0.5));
            }
        }
    }
}
