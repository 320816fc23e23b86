/*
 * Converts database values to long with Convert.ToInt64; the nullable form maps null and DBNull to
 * null, as an empty table's MAX() gives.
 */
using System;

namespace FTM.Data.DF.Utils
{
    public static class DbValueExtensions
    {
        public static long ToInt64(this object value)
        {
            return Convert.ToInt64(value);
        }

        /// <summary>
        /// Null or DB NULL give null.
        /// </summary>
        public static long? FromDbToNInt64(this object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return Convert.ToInt64(value);
        }
    }
}
