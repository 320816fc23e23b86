namespace MyFamily.Shared
{
    /// <summary>
    /// A place as stored: its name, then, when set, its code and coordinates.
    /// </summary>
    public class PlaceName
    {
        public string Name { get; set; } = string.Empty;

        public int Code { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
