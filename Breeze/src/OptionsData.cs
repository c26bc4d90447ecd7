/*
 * Stores music and sound volumes as whole steps, applies them to the sound manager, and saves and
 * loads them through Options.dat.
 */
using Microsoft.Xna.Framework;
using Kitae;

namespace Breeze
{
    public class OptionsData
    {
        public int MusicVolume = 10;
        public int SoundVolume = 10;

        public void Apply(KitaeGame game)
        {
            // Steps are divided by 10: a setting of 7 gives a global volume of 0.7, and the
            // default 10 gives 1.0.
            game.SoundManager.GlobalMusicVolume = MusicVolume / 10f;
            game.SoundManager.GlobalSoundVolume = SoundVolume / 10f;
        }

        public static OptionsData Load(Store store)
        {
            var data = new OptionsData();
            store.LoadFlatObject(data, "Options.dat");
            return data;
        }

        public void Save(Store store)
        {
            store.SaveFlatObject(this, "Options.dat");
        }

        public OptionsData Copy()
        {
            var D = new OptionsData();
            D.MusicVolume = this.MusicVolume;
            D.SoundVolume = this.SoundVolume;
            return D;
        }
    }
}
