using System;
using System.Globalization;

namespace MyFamily.Shared
{
    /// <summary>
    /// Place text is "name|code|latitude|longitude" (invariant numbers); a zero field is left
    /// empty and trailing empty fields are dropped, so a place with none set is its name alone.
    /// </summary>
    public static class PlaceNameExtensions
    {
        private const char Separator = '|';

        /// <summary>
        /// Splits place text; text whose tail after the first '|' is not 1 to 3 such fields is
        /// all name.
        /// </summary>
        public static PlaceName DecodePlaceName(this string text)
        {
            PlaceName place = new PlaceName { Name = text ?? string.Empty };
            int at = place.Name.IndexOf(Separator);
            if (at < 0)
                return place;
            string[] fields = place.Name.Substring(at + 1).Split(Separator);
            int code = 0;
            double latitude = 0, longitude = 0;
            if (fields.Length > 3
                || !(fields[0].Length == 0 || int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                || fields.Length > 1 && !TryCoordinate(fields[1], out latitude)
                || fields.Length > 2 && !TryCoordinate(fields[2], out longitude))
                return place;
            place.Name = place.Name.Substring(0, at);
            place.Code = code;
            place.Latitude = latitude;
            place.Longitude = longitude;
            return place;
        }

        public static string EncodePlaceName(this PlaceName placeName)
        {
            if (placeName == null)
                throw new ArgumentNullException(nameof(placeName));
            string[] fields =
            {
                placeName.Name,
                placeName.Code == 0 ? string.Empty : placeName.Code.ToString(CultureInfo.InvariantCulture),
                placeName.Latitude == 0 ? string.Empty : placeName.Latitude.ToString("R", CultureInfo.InvariantCulture),
                placeName.Longitude == 0 ? string.Empty : placeName.Longitude.ToString("R", CultureInfo.InvariantCulture)
            };
            int count = fields.Length;
            while (count > 1 && fields[count - 1].Length == 0)
                count--;
            return string.Join(Separator.ToString(), fields, 0, count);
        }

        private static bool TryCoordinate(string field, out double value)
        {
            value = 0;
            return field.Length == 0
                || double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
