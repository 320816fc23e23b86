using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// To use SQLite native Trim function with Unicode strings
    /// </summary>
    [SQLiteFunction(Name = "TRIM_UNICODE", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class TrimFunction : SQLiteFunction
    {
        #region Methods

        /// <summary>
        /// Invoke method.
        /// </summary>
        /// <param name="args">Unicode string argument</param>
        /// <returns>Trimmed Unicode String.</returns>
        public override object Invoke(object[] args)
        {
            // NULL and non-string values such as numbers return NULL instead of being converted.
            if (args == null || args.Length != 1 || !(args[0] is String))
                return null;
            // String.Trim strips all Unicode whitespace, not only spaces.
            return ((String)args[0]).Trim();
        }

        #endregion
    }
}
