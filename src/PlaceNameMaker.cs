/*
 * Registers a one-argument SQLite scalar function that decodes a place-name string, zeroes its
 * code, longitude and latitude, and re-encodes it, so the resulting key carries no code or
 * coordinates.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using MyFamily.Shared;
using System.Transactions;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Query function descendant to make placename key from unicode string.
    /// </summary>
    [SQLiteFunction (Name = "FTM_PLACENAMEKEY", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class PlaceNameMaker: SQLiteFunction
    {
        #region SQLiteFunction Members

        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
                return null;
            string original = args[0] != null ? args[0].ToString() : null;
            string result = null;
            if (!String.IsNullOrEmpty(original))
            {
                PlaceName placeName = original.DecodePlaceName();
                placeName.Code = 0;
                placeName.Longitude = 0;
                placeName.Latitude = 0;
                result = placeName.EncodePlaceName();
            }
            // A null or empty input, or an empty encoding, falls back to the input text itself, so
            // a null argument returns null.
            return String.IsNullOrEmpty(result) ? original : result;
        }

        #endregion
    }
}
