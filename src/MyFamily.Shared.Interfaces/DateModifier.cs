namespace MyFamily.Shared.Interfaces
{
    /// <summary>
    /// Qualifier of a genealogical date (GEDCOM's ABT, BEF, AFT ...).
    /// </summary>
    public enum DateModifier
    {
        Exact = 0,
        About = 1,
        Before = 2,
        After = 3,
        Estimated = 4,
        Calculated = 5,
        Between = 6,
        From = 7,
        To = 8
    }
}
