using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteFunctionCompositeBase : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            throw new NotImplementedException("Base class. Should be implemented in childs");
        }

        /// <summary>
        /// Returns the number at zero-based position itemIndex of the underscore-separated text,
        /// e.g. "12_34_56" with index 1 gives 34; blank text, too few parts or non-numeric part
        /// give null.
        /// </summary>
        protected long? GetItemFromComposite(string compositeText, int itemIndex) {
            long? value = null;

            if (String.IsNullOrWhiteSpace(compositeText)){
                return null;
            }

            string[] parts = compositeText.Split('_');
            long tempPersonId;
            if (parts.Length > itemIndex && long.TryParse(parts[itemIndex], out tempPersonId))
            {
                value = tempPersonId;
            }

            return value ?? null;
        }
    }
}
