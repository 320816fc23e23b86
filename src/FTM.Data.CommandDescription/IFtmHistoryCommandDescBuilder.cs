namespace FTM.Data.CommandDescription
{
    /// <summary>
    /// Builds the undo/history description of a command.
    /// </summary>
    public interface IFtmHistoryCommandDescBuilder
    {
    }
}
