/*
 * Declares a database manager interface that has no members.
 */
namespace FTM.Data.DF
{
    public interface IDatabaseManager
    {
    }
}
