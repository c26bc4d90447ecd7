/*
 * Holds one level's record, comparison time and lock state. Records are rounded to one decimal,
 * lower is better, and zero means no record.
 */
using System;

namespace Breeze
{
    public class LevelData
    {
        public float PlayerRecord = 0f;
        public float WellaToRecord = 0f;
        public bool Locked = true;

        public LevelData() { }

        public LevelData(float wellaToRecord)
        {
            WellaToRecord = wellaToRecord;
        }

        public bool SetRecord(float record)
        {
            // Rounding first means 12.46 against a record of 12.5 becomes 12.5, which isn't lower,
            // so false is returned.
            record = float.Parse(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", record), System.Globalization.CultureInfo.InvariantCulture);
            if (record < PlayerRecord || PlayerRecord == 0f)
            {
                PlayerRecord = record;
                return true;
            }

            return false;
        }

        public bool HasBeatenWellaTo
        {
            // Needs a set record strictly below the comparison time; a tie doesn't count.
            get { return PlayerRecord > 0 && PlayerRecord < WellaToRecord; }
        }
    }
}
