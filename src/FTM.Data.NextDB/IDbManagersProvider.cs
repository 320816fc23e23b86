/*
 * Declares an interface for providing managers that has no members.
 */
namespace FTM.Data.NextDB
{
    public interface IDbManagersProvider
    {
    }
}
