/*
 * Holds per-level records for 61 level slots: whether each is locked, the player's best time and a
 * fixed WellaTo target time. Load reads the saved list and then always calls SetWellaToScores.
 * That call rebuilds the list if its size is not 61 and writes the fixed targets over whatever was
 * loaded, so targets never come from the save file. Save writes the same list back and swallows
 * write failures. The other methods bulk-edit locks and records by index, so they expect the list
 * to be populated first.
 */
using System.Collections.Generic;
using Kitae;

namespace Breeze
{
    public class LevelDataCollection
    {
        /// <summary>
        /// Index i is level i. The list holds 61 entries once SetWellaToScores has run.
        /// </summary>
        public List<LevelData> Data = new List<LevelData>();

        public LevelDataCollection()
        {
            
        }

        /// <summary>
        /// Locks every level and clears player records but keeps WellaTo targets, then unlocks
        /// level 0 so one level stays playable. Throws on an empty list because of Data[0].
        /// </summary>
        public void ResetAll()
        {
            foreach (var item in Data)
            {
                item.Locked = true;
                item.PlayerRecord = 0;
            }
            Data[0].Locked = false;
        }

        public void UnlockAll()
        {
            foreach (var item in Data)
                item.Locked = false;
        }

        /// <summary>
        /// Gives every level the non-zero player record 0.1.
        /// </summary>
        public void BeatAll()
        {
            foreach (var item in Data)
                item.PlayerRecord = 0.1f;
        }

        /// <summary>
        /// Locks indices 10 to 60 and leaves the first ten levels as they were. Needs all 61
        /// entries present.
        /// </summary>
        public void LockAllNoneTrialLevels()
        {
            for (int i = 10; i < 61; i++)
                Data[i].Locked = true;
        }

        public void SetWellaToScores()
        {
            // A list of any other size, including the empty one left by a failed load, is
            // discarded and replaced by 61 new entries, losing any saved records.
            if (Data.Count!=61)
            {
                // number of levels
                Data.Clear();
                for (int i = 0; i < 61; i++)
                    Data.Add(new LevelData(0f));
            }


            // first level is unlocked obviously
            Data[0].Locked=false;

            // Targets are set in blocks of 15 from offsets 0, 15, 30 and 45. The last block has 16
            // entries, so it reaches index 60.
            int age = 15;

            int start = 0;
            // 15
            Data[start].WellaToRecord = 2.6f;
            Data[start + 1].WellaToRecord = 3.1f;
            Data[start + 2].WellaToRecord = 2.8f;
            Data[start + 3].WellaToRecord = 12.0f;
            Data[start + 4].WellaToRecord = 16.8f;
            Data[start + 5].WellaToRecord = 4.5f;
            Data[start + 6].WellaToRecord = 11.3f;
            Data[start + 7].WellaToRecord = 17.9f;
            Data[start + 8].WellaToRecord = 15.5f;
            Data[start + 9].WellaToRecord = 8.8f;
            Data[start + 10].WellaToRecord = 7.8f;
            Data[start + 11].WellaToRecord = 31.0f;
            Data[start + 12].WellaToRecord = 5.0f;
            Data[start + 13].WellaToRecord = 4.5f;
            Data[start + 14].WellaToRecord = 34.0f;

            start += age;
            
            // 30
            Data[start].WellaToRecord = 17.1f;
            Data[start + 1].WellaToRecord = 52.2f;
            Data[start + 2].WellaToRecord = 19.0f;
            Data[start + 3].WellaToRecord = 10.5f;
            Data[start + 4].WellaToRecord = 29.1f;
            Data[start + 5].WellaToRecord = 18.5f;
            Data[start + 6].WellaToRecord = 12.2f;
            Data[start + 7].WellaToRecord = 40.1f;
            Data[start + 8].WellaToRecord = 6.8f;
            Data[start + 9].WellaToRecord = 41.9f;
            Data[start + 10].WellaToRecord = 57.4f;
            Data[start + 11].WellaToRecord = 3.7f;
            Data[start + 12].WellaToRecord = 17.4f;
            Data[start + 13].WellaToRecord = 37.2f;
            Data[start + 14].WellaToRecord = 36.5f;

            start += age;
            
            // 45
            Data[start].WellaToRecord = 59.3f;
            Data[start + 1].WellaToRecord = 28.0f;
            Data[start + 2].WellaToRecord = 5.9f;
            Data[start + 3].WellaToRecord = 27.2f;
            Data[start + 4].WellaToRecord = 80.0f;
            Data[start + 5].WellaToRecord = 23.4f;
            Data[start + 6].WellaToRecord = 57.7f;
            Data[start + 7].WellaToRecord = 145.9f;
            Data[start + 8].WellaToRecord = 44.4f;
            Data[start + 9].WellaToRecord = 126.9f;
            Data[start + 10].WellaToRecord = 60.2f;
            Data[start + 11].WellaToRecord = 61.7f;
            Data[start + 12].WellaToRecord = 74.6f;
            Data[start + 13].WellaToRecord = 7.0f;
            Data[start + 14].WellaToRecord = 54.1f;

            start += age;

            // 60
            Data[start].WellaToRecord = 43.4f;
            Data[start + 1].WellaToRecord = 25.0f;
            Data[start + 2].WellaToRecord = 25.0f;
            Data[start + 3].WellaToRecord = 28.3f;
            Data[start + 4].WellaToRecord = 30.0f;
            Data[start + 5].WellaToRecord = 30.1f;
            Data[start + 6].WellaToRecord = 16.2f;
            Data[start + 7].WellaToRecord = 50.5f;
            Data[start + 8].WellaToRecord = 35.3f;
            Data[start + 9].WellaToRecord = 35.2f;
            Data[start + 10].WellaToRecord = 134.7f;
            Data[start + 11].WellaToRecord = 30.6f;
            Data[start + 12].WellaToRecord = 89.8f;
            Data[start + 13].WellaToRecord = 133.7f;
            Data[start + 14].WellaToRecord = 103.1f;
            Data[start + 15].WellaToRecord = 124.7f;

        }
        
        public static LevelDataCollection Load(Store store)
        {
            var data = new LevelDataCollection();
            try
            {
                // Any load failure is swallowed. Data then keeps the empty list from the
                // constructor, and SetWellaToScores fills it.
                data.Data = store.LoadFlatList<LevelData>("LevelData.dat");
            }
            catch
            {
            }
            data.SetWellaToScores();
            return data;
        }

        public void Save(Store store)
        {
            try
            {
                store.SaveFlatList<LevelData>(Data, "LevelData.dat");
            }
            catch
            {
                // someone could not have write access, shame but let's not crash
            }
        }
    }
}
