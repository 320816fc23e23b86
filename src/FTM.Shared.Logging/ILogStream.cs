namespace FTM.Shared.Logging
{
    /// <summary>
    /// Sink for the SQL log; the caller implements it.
    /// </summary>
    public interface ILogStream
    {
        void WriteLine(string text);
    }
}
