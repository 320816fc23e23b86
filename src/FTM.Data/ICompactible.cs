/*
 * A lite and a full compaction of a store, each returning a success flag.
 */
namespace FTM.Data
{
    public interface ICompactible
    {
        bool CompactLite();
        bool Compact();
    }
}
