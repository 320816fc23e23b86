/*
 * Creates a history command description builder for the type argument T.
 */
namespace FTM.Data.CommandDescription
{
    public interface IFtmHistoryCommandDescBuilderFactory
    {
        IFtmHistoryCommandDescBuilder CreateBuilderForManager<T>();
    }
}
