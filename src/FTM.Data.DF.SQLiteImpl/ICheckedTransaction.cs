/*
 * Turns on a foreign key check that runs before commit.
 */
namespace FTM.Data.DF.SQLiteImpl
{
    public interface ICheckedTransaction
    {
        void EnableCheckForeignKeysBeforeCommit(bool enable, int? tableId);
    }
}
