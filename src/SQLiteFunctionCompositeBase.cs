/*
 * Base for SQLite scalar functions that pull one numeric field out of underscore-separated
 * composite text; calling Invoke on the base itself throws.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteFunctionCompositeBase: SQLiteFunction
    {
        #region SQLiteFunction Members

        public override object Invoke(object[] args)
        {
            throw new NotImplementedException("Base class. Should be implemented in childs");
        }

        #endregion

        #region Protected interface

        /// <summary>
        /// Splits on '_' and parses the part at a zero-based index, so "12_34_56" with index 1
        /// gives 34; blank text, a missing index or a non-numeric part gives null.
        /// </summary>
        protected long? GetItemFromComposite(string compositeText, int itemIndex)
        {
            long? result = null;
            if (String.IsNullOrWhiteSpace(compositeText))
                return null;
            string[] parts = compositeText.Split('_');
            long res;
            if ((parts.Length > itemIndex) && long.TryParse(parts[itemIndex], out res))
                result = res;
            return result;
        }

        #endregion
    }
}
