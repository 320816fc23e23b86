using System;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// A transaction on a queue's connection. Dispose rolls back what was not committed.
    /// </summary>
    internal class SQLiteDQTransaction : IDQTransaction, ICheckedTransaction
    {
        private readonly IDatabaseQueue _queue;
        private SQLiteTransaction _transaction;
        private bool _checkForeignKeys;
        private int? _tableId;

        public SQLiteDQTransaction(IDatabaseQueue queue)
        {
            _queue = queue;
            _queue.ExecuteSync(connection => _transaction = connection.BeginTransaction());
        }

        public event Action OnCommit;

        public event Action OnRollback;

        public bool IsOpen => _transaction != null;

        /// <summary>
        /// With tableId, only the table of that link table id is checked; without, every table.
        /// </summary>
        public void EnableCheckForeignKeysBeforeCommit(bool enable, int? tableId)
        {
            _checkForeignKeys = enable;
            _tableId = tableId;
        }

        /// <summary>
        /// When the foreign key check finds a broken reference, rolls back and throws.
        /// </summary>
        public void Commit()
        {
            var broken = false;
            _queue.ExecuteSync(connection =>
            {
                // foreign_key_check returns one row per violation, so the reader's first Read is
                // enough to decide.
                broken = _checkForeignKeys && HasBrokenForeignKey(connection);
                if (!broken)
                {
                    _transaction.Commit();
                }
            });
            if (broken)
            {
                // The rollback runs after the queued check, so the transaction ends closed and
                // OnRollback fires instead of OnCommit.
                Rollback();
                throw new SQLiteException(SQLiteErrorCode.Constraint, "FOREIGN KEY constraint failed");
            }
            _transaction = null;
            OnCommit?.Invoke();
        }

        public void Rollback()
        {
            _queue.ExecuteSync(connection => _transaction.Rollback());
            // Setting it to null makes IsOpen false, so a later Dispose does not roll back a
            // second time.
            _transaction = null;
            OnRollback?.Invoke();
        }

        public void Dispose()
        {
            if (IsOpen)
            {
                Rollback();
            }
        }

        private bool HasBrokenForeignKey(SQLiteConnection connection)
        {
            var sql = "PRAGMA foreign_key_check";
            if (_tableId.HasValue)
            {
                // The table's name is appended in parentheses to narrow the check; First throws
                // when no table has that LinkTableID.
                sql += "(" + NextDbUtil.DataObjects.First(md => md != null && md.Table.LinkTableID == _tableId).Table.TableName + ")";
            }
            using (var command = new SQLiteCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                return reader.Read();
            }
        }
    }
}
