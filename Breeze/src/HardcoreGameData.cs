/*
 * Stores one hardcore completion flag per entry, loaded from and saved to the "HardData.dat" flat
 * list.
 */
using System.Collections.Generic;
using Kitae;

namespace Breeze
{
    public class HardcoreData
    {
        public bool BeatenOnHardcore;
    }

    public class HardcoreDataCollection
    {
        public List<HardcoreData> Data = new List<HardcoreData>();

        public void Setup()
        {
            // Any list whose length isn't exactly 61, including an empty one from a failed load,
            // is replaced by 61 fresh entries, so stored flags of another length are lost.
            if (Data.Count != 61)
            {
                Data.Clear();
                for (int i = 0; i < 61; i++)
                {
                    Data.Add(new HardcoreData());
                }
            }
        }

        public static HardcoreDataCollection Load(Store store)
        {
            var collection = new HardcoreDataCollection();
            try
            {
                // Load errors are swallowed; the collection then keeps its empty list and Setup
                // fills it.
                collection.Data = store.LoadFlatList<HardcoreData>("HardData.dat");
            }
            catch
            {
            }
            collection.Setup();
            return collection;
        }

        public void Save(Store store)
        {
            try
            {
                // Save errors are swallowed, so a failed write leaves no sign.
                store.SaveFlatList<HardcoreData>(Data, "HardData.dat");
            }
            catch
            {
            }
        }
    }
}
