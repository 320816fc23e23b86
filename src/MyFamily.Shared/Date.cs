namespace MyFamily.Shared
{
    /// <summary>
    /// A decoded genealogical date; parts the text leaves out are null.
    /// </summary>
    public class Date
    {
        internal Date(int? year, int? month, int? day, uint? sortDate)
        {
            Year = year;
            Month = month;
            Day = day;
            SortDate = sortDate;
        }

        public int? Year { get; }

        public int? Month { get; }

        public int? Day { get; }

        /// <summary>
        /// The SDNDate.Encode key of the date; null when it has no year.
        /// </summary>
        public uint? SortDate { get; }

        /// <summary>
        /// Builds the date that an SDNDate.Encode key stands for.
        /// </summary>
        public static Date CreateInstance(uint sdn)
        {
            int year, month, day;
            bool hasMonth, hasDay;
            SDNDate.Decode(sdn, out year, out month, out day, out hasMonth, out hasDay);
            return new Date(year, hasMonth ? month : (int?)null, hasDay ? day : (int?)null, sdn);
        }
    }
}
