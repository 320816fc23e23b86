/*
 * Registers SORT1_FROM_DATE, which turns a date string into a numeric sort value from the decoded
 * date's SortDate. Yearless dates are first moved into the maximum year, and text that does not
 * decode gets 31 December of the maximum year.
 */
using MyFamily.Shared;
using System.Runtime.Remoting.Messaging;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Sorting method of converting date string into numeric date comparison.
    /// </summary>
    [SQLiteFunction(Name = "SORT1_FROM_DATE", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class Sort1FromDateConverter : SQLiteFunction
    {
        #region SQLiteFunction Members

        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
                return null;
            string sourceDate = args[0] != null ? args[0].ToString() : null;
            uint? result = null;

            Date date = sourceDate.DecodeDate();
            if (date != null)
            {
                if (!date.Year.HasValue)
                {
                    // Rebuilding the date as an exact date in the maximum year keeps the month and
                    // day in the sort value.
                    date = Date.CreateInstance(SDNDate.Encode(SDNDate.MaxYear, date.Month, date.Day, MyFamily.Shared.Interfaces.DateModifier.Exact));
                }
                result = date.SortDate;
            }
            // Reached when the string does not decode or SortDate has no value.
            if (!result.HasValue)
                result = SDNDate.Encode(SDNDate.MaxYear, 12, 31, MyFamily.Shared.Interfaces.DateModifier.Exact);
            return result.Value;
        }
        #endregion
    }
}
