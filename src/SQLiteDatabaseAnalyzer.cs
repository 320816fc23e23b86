/*
 * Checks and repairs, in place, an SQLite database of people, facts, relationships, child links,
 * sources, notes and media, and reports how many rows it fixed. Analyze calls
 * AnalyzeImplementation, which queues one delegate on the database queue. That delegate opens a
 * single outer transaction, calls the verify, analyze and fix passes in a fixed order, and commits
 * only if none of them throws. Every pass shares one DbAnalyzerState, which holds the cancel flag
 * and token, the Fixed total, and the Pos, Records and Action progress fields that
 * OnProgressChanged turns into a percentage. VerifySyncDatabase runs before the passes that depend
 * on its result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;
using FTM.Data.DF.Utils.DbAnalyzer;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using FTM.Data.NextDB.TreeImpl;
using FTM.Shared.SQLite;
using FTM.Shared.Threading;
using TaldaTor.Shared;
using FTM.Data.DF.Utils.NextTree;
using DbResources = FTM.Data.DB.Properties.Resources;

namespace FTM.Data.DB.SQLite
{
	/// <summary>
	/// One instance owns one DbAnalyzerState for its whole life, so Cancel and ProgressChanged act
	/// on whatever run is in progress. The state is not reset between calls to Analyze, and it is
	/// not reset between the two runs Analyze makes after a repair.
	/// </summary>
	internal class SQLiteDatabaseAnalyzer : IDbAnalyzer
	{
    /// <summary>
    /// Used only by Analyze, as the path handed to NextDbUtil.FixFile after a corruption error. The
    /// passes reach the database only through the connection that _dbQueue supplies.
    /// </summary>
    private readonly string _fileName;

		internal SQLiteDatabaseAnalyzer(string fileName, IDatabaseQueue dbQueue)
			: this(fileName, dbQueue, false)
		{
		}

    /// <summary>
    /// Cancel writes to this state and every pass reads it. Its Fixed field is what
    /// AnalyzeImplementation returns, and it keeps counting across a retried run.
    /// </summary>
    private DbAnalyzerState _state = new DbAnalyzerState();

		/// <summary>
		/// extended enables the four pre-steps at the top of AnalyzeImplementation, the
		/// SourceLinkedCounts repair in AnalyzeFacts and the MediaLinkedCounts rebuild in
		/// AnalyzeMedia. No other pass reads it.
		/// </summary>
		internal SQLiteDatabaseAnalyzer(string fileName, IDatabaseQueue dbQueue, bool extended)
		{
			_extended = extended;
      _dbQueue = dbQueue;
      _fileName = fileName;
		}

    /// <summary>
    /// This is a lazy iterator. The command and the reader stay open until enumeration ends or the
    /// enumerator is disposed, so FixFinalError turns it into a set before it issues more commands.
    /// Because it selects every row of type 'table' from sqlite_master, SQLite's own tables such as
    /// sqlite_sequence are included.
    /// </summary>
    private IEnumerable<string> GetTableList(SQLiteConnection connection)
    {
      using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT name FROM sqlite_master WHERE type = 'table'", connection))
        {
        using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
          while (reader.Read())
            {
            yield return reader.GetString(0);
            }
          }
        }
    }

    /// <summary>
    /// Runs synchronously on the queue's connection and returns _state.Fixed. If any pass throws,
    /// the whole outer transaction is rolled back, including the work the passes' nested
    /// transactions committed, and the exception goes back to Analyze. A pass that sees
    /// state.Cancelling returns without throwing, so the transaction still commits whatever ran
    /// before it.
    /// </summary>
    private long AnalyzeImplementation()
			{
      _dbQueue.ExecuteSync((connection) =>
                           {
                           // The passes' own transactions nest as savepoints, so that their
                           // rollback leaves the outer transaction and the earlier passes.
                           connection.Flags |= SQLiteConnectionFlags.AllowNestedTransactions;
                           // The single outer transaction makes the whole analysis all-or-nothing
                           // from the file's point of view. Passes such as FixNegativeIDs,
                           // FixNotes and FixConstraints open their own inner transactions inside
                           // it.
                           using (SQLiteTransaction transaction = connection.BeginTransaction())
                            {
                            try
                              {
                                // The extended pre-steps run before the sync-table check and do
                                // not depend on it. ResetPersonSortOrder and FixInvalidUTF8Strings
                                // change data here; Reindex and the journal validation run on the
                                // same connection and inside the same transaction.
                                if (_extended)
                                  {
                                  Reindex(connection, _state);
                                  ResetPersonSortOrder(connection, _state);
                                  JournalAnalyzer.ValidateAndFixJournal(connection);
                                  FixInvalidUTF8Strings(connection, _state);
                                  }


                                // The result is stored in a field, not only passed along, because
                                // FixCitationReferences and FixNotes read _doesSyncTablesExist
                                // directly. VerifyTriggers, FixMaxId, FixInvalidColumnTypes and
                                // FixFinalError take it as an argument. It must therefore be set
                                // before any of them runs.
                                _doesSyncTablesExist = VerifySyncDatabase(connection, _state);
                                if (_doesSyncTablesExist)
                                  VerifyTriggers(connection, _state);

                                // VerifyConstraints deletes or nulls dangling references before
                                // the analyze passes read Person, Fact and Relationship, so those
                                // passes join against rows that exist. Each pass resets state.Pos
                                // and state.Records for its own progress.
                                VerifyConstraints(connection, _state);
                                FixNegativeIDs(connection, _state);
                                AnalyzeDateTime(connection, _state);
                                AnalyzeFacts(connection, _state);
                                AnalyzePeople(connection, _state);
                                AnalyzePeopleSpouses(connection, _state);
                                AnalyzeChildRelationships(connection, _state);
                                AnalyzeMedia(connection, _state);
                                AnalyzeSources(connection, _state);
                                FixPersonSex(connection, _state);
                                FixFactTypes(connection, _state);
                                // FixMaxId runs after every pass that deletes or renumbers rows,
                                // so the sequence values it writes take those changes into
                                // account.
                                FixMaxId(connection, _state, _doesSyncTablesExist);
                                FixCitationReferences(connection, _state);
                                FixNotes(connection, _state);
                                FixConstraints(connection, _state);
                                FixPersonExternal(connection, _state);
                                FixInvalidColumnTypes(connection, _state, _doesSyncTablesExist);
                                FixDynamicFilterItems(connection, _state);

                                // Runs last. It drops backup tables, runs the final fixer scripts
                                // and then ANALYZE, so the statistics reflect the repaired data
                                // just before the commit.
                                FixFinalError(connection, _state, _doesSyncTablesExist);

                                transaction.Commit();
                                }
                              catch
                                {
                                // A failing Rollback is swallowed so that the bare throw below
                                // rethrows the original exception, not the rollback error.
                                try
                                  {
                                  transaction.Rollback();
                                  }
                                catch
                                  {
                                  }

                                throw;
                                }
                              }
                           });

      // This is the running total in the shared state. On a second run after repair it still
      // includes the counts added by the first, rolled-back run.
      return _state.Fixed;
      }

		/// <summary>
		/// Runs the analysis once. On an SQLite corruption error it tries to repair the file and
		/// runs once more; a file it cannot repair rethrows the error. Errors in the second run are
		/// not caught here.
		/// </summary>
		public long Analyze()
			{
			// Stays 0 only if an exception leaves the method. Otherwise it holds the Fixed total
			// returned by the last completed run.
			long total = 0;

			try
				{
				// The inner try unwraps a DataIsNotAvailableException that carries an inner
				// exception, so an SQLiteException raised on the queue reaches the outer catch. An
				// SQLiteException with code Corrupt wrapped this way is rethrown bare and then
				// takes the repair path.
				try
					{
					total = AnalyzeImplementation();
					}
				catch (DataIsNotAvailableException err) when (err.InnerException != null)
					{
					throw err.InnerException;
					}
				}
			catch (SQLiteException err)
				{
				// Only the Corrupt error code leads to a repair attempt. Any other SQLite error
				// code leaves through the else branch.
				if (err.ErrorCode == (int)SQLiteErrorCode.Corrupt)
					{
          // FixFile gets this analyzer's file name and the value from NextDbUtil.GetB(7). When it
          // returns true the whole analysis runs again from the start on the same state, and a
          // failure in that second run is not caught here.
          if (NextDbUtil.FixFile(_fileName, NextDbUtil.GetB(7)))
						{
						total = AnalyzeImplementation();
						}
					else
						{
						// The file could not be repaired: the corruption error stands.
						throw;
						}
					}
				else
					{
					throw err;
					}
				}

			return total;
			}
      
    /// <summary>
    /// Clamps every DateTime-typed column of the listed tables into a fixed range of Unix-second
    /// values. Tables missing from this list are not touched. One command object is reused, with a
    /// new CommandText for each statement.
    /// </summary>
    private void AnalyzeDateTime(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
      var tablesList = new List<IDbDataObjectMetaData>(){NextDbChildRelationship.MetaData,
        NextDbDeleted.MetaData,
        NextDbFact.MetaData,
        NextDbFactType.MetaData,
        NextDbHistoryList.MetaData,
        NextDbMasterSource.MetaData,
        NextDbMediaFile.MetaData,
        NextDbMediaLink.MetaData,
        NextDbNote.MetaData,
        NextDbPerson.MetaData,
        NextDbPersonExternal.MetaData,
        NextDbPlace.MetaData,
        NextDbPublication.MetaData,
        NextDbRelationship.MetaData,
        NextDbRepository.MetaData,
        NextDbSetting.MetaData,
        NextDbSource.MetaData,
        NextDbSourceLink.MetaData,
        NextDbTag.MetaData,
        NextDbTagLink.MetaData,
        NextDbTask.MetaData,
        NextDbWebLink.MetaData};
      
      // A single command serves every table and column, because UpdateTableDateTimeColumns only
      // replaces its text before each run.
      using (var cmd = connection.CreateCommand())
        {
        foreach (var table in tablesList)
          UpdateTableDateTimeColumns(cmd, table, state);
        }
      }
      
    /// <summary>
    /// Runs two UPDATEs per DateTime column. Values before 1970-01-01 become
    /// strftime('%s','1970-01-01'), which is 0. Values after 2037-12-31 become 2145830400, the
    /// seconds for 2037-12-31 00:00:00. For example, -86400 reads as 1969-12-31 and becomes 0. The
    /// comparison is between datetime text values, so 2037-12-31 12:00:00 already counts as later
    /// and is clamped to midnight.
    /// </summary>
    private void UpdateTableDateTimeColumns(SQLiteCommand cmd, IDbDataObjectMetaData tableMetaData, DbAnalyzerState state)
      {
      var  tableName = tableMetaData.Table.TableName;
      var columns = tableMetaData.Table.Columns.Where(c => c.Type == ColumnType.DateTime).ToList();  
      foreach (var columnName in columns)
          {
          cmd.CommandText = "UPDATE " + tableName + " " +
                            string.Format("SET {0} = strftime('%s', '1970-01-01') ", columnName) +
                            string.Format("WHERE datetime({0}, 'unixepoch') < datetime('1970-01-01')",  columnName);
          // The low bound runs first. A value it has just set to 0 cannot then match the upper
          // bound.
          cmd.ExecuteNonQuery(state.CancellationToken);

          cmd.CommandText = "UPDATE " + tableName + " " +
                            string.Format("SET {0} = strftime('%s', '2037-12-31') ", columnName) +
                            string.Format("WHERE datetime({0}, 'unixepoch') > datetime('2037-12-31')", columnName);
          cmd.ExecuteNonQuery(state.CancellationToken);
          }
      }

		/// <summary>
		/// Only forwards to the state. Passes see it at their next state.Cancelling check. Whether
		/// it also trips state.CancellationToken is decided inside DbAnalyzerState.
		/// </summary>
		public void Cancel()
			{
      _state.Cancel();
			}

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

    /// <summary>
    /// Computes Pos / Records as a float times 100, truncated to int. For example, Pos 3 and
    /// Records 12 give 25. No event is raised once the shared state is cancelling or when there are
    /// no subscribers. It reads _state for the cancel check, which is the same object the passes
    /// receive from AnalyzeImplementation.
    /// </summary>
    protected void OnProgressChanged(DbAnalyzerState state)
      {
      if(!_state.Cancelling && ProgressChanged != null)
        {
        int progress = (int)((((float)state.Pos) / ((float)state.Records)) * 100f);

        ProgressChanged(this, new ProgressChangedEventArgs(progress, state));
        }
      }

		/// <summary>
		/// Cleans the Fact table. It gives an ID-0 fact a fresh ID, deletes facts whose owner is
		/// missing or of an unhandled link type, and deletes facts of relationships with neither
		/// partner set. It then clears the Person summary columns that pointed at any deleted fact,
		/// drops dangling PlaceIDs, adds missing name facts and runs two resource scripts. In
		/// extended mode it also repairs SourceLinkedCounts.
		/// </summary>
		private void AnalyzeFacts(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Action = DbResources.AnalyzeFactProgress;
			List<long> factsToDelete = new List<long>();

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        state.Records++;
				// The progress total is the number of fact rows, plus the facts with a dangling
				// PlaceID, plus two, for the two resource-script steps at the end of the method.
				cmd.CommandText = "SELECT COUNT(*) FROM Fact";
				state.Records = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);

        cmd.CommandText = "SELECT COUNT(*) FROM Fact WHERE PlaceID NOT IN (SELECT ID FROM Place)";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);

        state.Records ++;
        state.Records ++;
				}

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Moves a fact with ID 0 to the next free number, so that the factId > 0 test
				// below and the ID lists built later never see 0. For example, with a largest ID
				// of 500 the row becomes 501.
				cmd.CommandText = "UPDATE Fact SET ID = (SELECT max(ID) + 1 FROM Fact) WHERE ID = 0";
				cmd.ExecuteNonQuery(state.CancellationToken);
				}
        state.Pos++;
        OnProgressChanged(state);

			factsToDelete = new List<long>();

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Columns are read by position from SELECT *, so this code relies on Fact's
				// physical column order. Ordinal 0 is the ID, 1 the value checked for an owner, 2
				// the link table ID, 3 the link ID, 5 Preferred and 10 SourceLinkedCounts.
				cmd.CommandText ="SELECT * FROM Fact";

				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
          while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						int linkTableId = reader.GetInt32(2);
						long linkId = reader.GetInt64(3);
						bool preferred = reader.GetBoolean(5);
            long factId = reader.GetInt64(0);
            // A NULL in ordinal 1 is looked up as 0, so such a fact is kept only if a Person or
            // Relationship row with ID 0 exists.
            long linkedId = 0;
            if (!reader.IsDBNull(1))
              linkedId = reader.GetInt64(1);
            int sourceLinkedCounts = reader.GetInt32(10);
						bool shouldDelete = false;
						
						// The link table ID chooses which table must contain the owner. Person and
						// Relationship are each checked with a one-row query.
						if(linkTableId == NextDbPersonMetaData.Table.LinkTableID)
							{
							using (SQLiteCommand cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "SELECT ID FROM Person WHERE ID = @id";
								cmd2.Parameters.Add("@id", DbType.Int64).Value = linkedId;
								
								using (SQLiteDataReader reader2 = cmd2.ExecuteReader(state.CancellationToken))
									{
									if (!reader2.Read())
										{
                    state.CancellationToken.ThrowIfCancellationRequested();
										shouldDelete = true;
										}
									}
								}
							}
						else if(linkTableId == NextDbRelationshipMetaData.Table.LinkTableID)
							{
							using (SQLiteCommand cmd3 = connection.CreateCommand())
								{
								cmd3.CommandText = "SELECT ID FROM Relationship WHERE ID = @id";
								cmd3.Parameters.Add("@id", DbType.Int64).Value = linkedId;
								
								using (SQLiteDataReader reader3 = cmd3.ExecuteReader(state.CancellationToken))
									{
									if (!reader3.Read())
										{
                    state.CancellationToken.ThrowIfCancellationRequested();
										shouldDelete = true;
										}
									}
								}
							}
						else
              {
              shouldDelete = true;
              }

            // IDs are only collected while the reader is open, and the DELETE runs after the loop.
            // Every fact counted here adds one to Fixed.
            if(shouldDelete)
              {
              factsToDelete.Add(factId);
              state.Fixed++;
              }
            else if(_extended && factId > 0)
              {
              using (var cmd2 = connection.CreateCommand())
                {
                cmd2.CommandText = "SELECT COUNT(*) FROM SourceLink WHERE LinkID = @linkid AND LinkTableID = @linktableid";
                cmd2.Parameters.Add("@linkid", DbType.UInt64).Value = factId;
                cmd2.Parameters.Add("@linktableid", DbType.UInt32).Value = NextDbFactMetaData.Table.LinkTableID;
                long expectedSourceCount = (long)(cmd2.ExecuteScalar(state.CancellationToken) ?? 0L);
                if(sourceLinkedCounts != expectedSourceCount)
                  {
                  using (var cmd3 = connection.CreateCommand())
                    {
                    cmd3.CommandText = "UPDATE Fact SET SourceLinkedCounts = @count WHERE ID = @id";
                    cmd3.Parameters.Add("@count", DbType.Int32).Value = (int)expectedSourceCount;
                    cmd3.Parameters.Add("@id", DbType.UInt64).Value = factId;
                    cmd3.ExecuteNonQuery(state.CancellationToken);
                    state.Fixed++;
                    }
                  }
                }
              }

            state.Pos ++;
            OnProgressChanged(state);            
						}

					if(factsToDelete.Count > 0)
						{
						using (SQLiteCommand cmd2 = connection.CreateCommand())
							{
							// Fact IDs are longs, so joining them into an IN list needs no
							// quoting. For example, IDs 4, 9 and 12 give "DELETE FROM Fact WHERE
							// ID IN (4,9,12)".
							cmd2.CommandText = string.Format("DELETE FROM Fact WHERE ID IN ({0})", string.Join(",", factsToDelete));
							cmd2.ExecuteNonQuery(state.CancellationToken);
							}
						}
						
					// The IDs are read before the DELETE because both lists must later feed the
					// temporary ID table that clears Person references.
					List<long> relationshipFacts = new List<long>();

					using (SQLiteCommand cmd2 = connection.CreateCommand())
						{
						string sqlCommand = "SELECT ID FROM Fact WHERE LinkTableID = @relationships AND LinkID IN (SELECT ID FROM Relationship WHERE Person1ID IS NULL AND Person2ID IS NULL)";
						cmd2.CommandText = sqlCommand;
						cmd2.Parameters.Add("@relationships", DbType.UInt32).Value = NextDbRelationshipMetaData.Table.LinkTableID;
						
						using (SQLiteDataReader reader2 = cmd2.ExecuteReader(state.CancellationToken))
							{
							while(reader2.Read())
								{
								state.CancellationToken.ThrowIfCancellationRequested();
								relationshipFacts.Add(reader2.GetValue(0).ToInt64());
								}
							}
							
						cmd2.Parameters.Clear();
						// Wraps the same SELECT in an IN clause, so exactly the rows just read are
						// deleted. Clear followed by Add re-binds @relationships for the new text.
						cmd2.CommandText = "DELETE FROM Fact WHERE ID IN (" + sqlCommand + ");";
						cmd2.Parameters.Add("@relationships", DbType.UInt32).Value = NextDbRelationshipMetaData.Table.LinkTableID;
						cmd2.ExecuteNonQuery(state.CancellationToken);
						}
						
					// Runs only when some fact was removed. The removed IDs go into a temporary
					// table on a queue bound to this same connection, so the Person updates can
					// join against them. Each of the five UPDATEs clears one fact reference
					// together with the summary columns copied from that fact.
					if(factsToDelete.Count > 0 || relationshipFacts.Count > 0)
						{
            using (var queue = new SingleThreadDatabaseQueue( connection, false))
              {
              using(var tmpTable = new SQLiteIDsTempTable(queue))
                {
                tmpTable.SetIDs(factsToDelete.Concat(relationshipFacts).ToList(), true);

                using (SQLiteCommand cmd2 = connection.CreateCommand())
                  {
                  cmd2.CommandText = "UPDATE Person SET NameFactID=NULL, Title=NULL, GivenName=NULL, FamilyName=NULL, NameSuffix=NULL, FullName=NULL, FullNameReversed=NULL " +
                                     "WHERE NameFactID IS NOT NULL AND " +
                                     "EXISTS (SELECT " + tmpTable.TempTableName + ".ID FROM " + tmpTable.TempTableName + " WHERE " + tmpTable.TempTableName + ".ID = NameFactID);";
                  cmd2.ExecuteNonQuery(state.CancellationToken);

                  cmd2.CommandText = "UPDATE Person SET SexFactID=NULL " +
                                     "WHERE SexFactID IS NOT NULL AND " +
                                     "EXISTS (SELECT " + tmpTable.TempTableName + ".ID FROM " + tmpTable.TempTableName + " WHERE " + tmpTable.TempTableName + ".ID = SexFactID);";
                  cmd2.ExecuteNonQuery(state.CancellationToken);

                  cmd2.CommandText = "UPDATE Person SET BirthFactID=NULL, BirthDate=NULL, BirthDateSort1=NULL, BirthDateSort2=NULL, BirthDateModifier1=NULL, BirthDateModifier2=NULL, BirthDateYear=NULL " +
                                     "WHERE BirthFactID IS NOT NULL AND " +
                                     "EXISTS (SELECT " + tmpTable.TempTableName + ".ID FROM " + tmpTable.TempTableName + " WHERE " + tmpTable.TempTableName + ".ID = BirthFactID);";
                  cmd2.ExecuteNonQuery(state.CancellationToken);

                  cmd2.CommandText = "UPDATE Person SET DeathFactID=NULL, DeathDate=NULL, DeathDateSort1=NULL, DeathDateSort2=NULL, DeathDateModifier1=NULL, DeathDateModifier2=NULL, DeathDateYear=NULL " +
                                     "WHERE DeathFactID IS NOT NULL AND " +
                                     "EXISTS (SELECT " + tmpTable.TempTableName + ".ID FROM " + tmpTable.TempTableName + " WHERE " + tmpTable.TempTableName + ".ID = DeathFactID);";
                  cmd2.ExecuteNonQuery(state.CancellationToken);

                  cmd2.CommandText = "UPDATE Person SET MarriageFactID=NULL, MarriageDate=NULL, MarriageDateSort1=NULL, MarriageDateSort2=NULL, MarriageDateModifier1=NULL, MarriageDateModifier2=NULL, MarriageDateYear=NULL " +
                                     "WHERE MarriageFactID IS NOT NULL AND " +
                                     "EXISTS (SELECT " + tmpTable.TempTableName + ".ID FROM " + tmpTable.TempTableName + " WHERE " + tmpTable.TempTableName + ".ID = MarriageFactID);";
                  cmd2.ExecuteNonQuery(state.CancellationToken);
                  }
                }
             }
            }
          }
				}
					
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Sets dangling PlaceIDs to NULL instead of deleting the facts.
				cmd.CommandText = "UPDATE Fact SET PlaceID = NULL WHERE PlaceID NOT IN (SELECT ID FROM Place);";
				state.Pos += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        OnProgressChanged(state);
				}
				
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Adds one fact with link table 5 and fact type 1 for each Person ID that has none
				// yet, with the text built as trimmed "GivenName /FamilyName/ NameSuffix".
				// AnalyzePeople copies fact type 1 into NameFactID, so running this first leaves
				// such a fact for every person.
				cmd.CommandText = "INSERT INTO Fact (LinkTableID, FactTypeID, Preferred, CreateDate, UpdateDate, LinkID, Text) "
				                   + "SELECT 5, 1, 1, strftime('%s', CURRENT_TIMESTAMP), strftime('%s', CURRENT_TIMESTAMP), ID, TRIM(GivenName || ' /' || FamilyName || '/ ' || NameSuffix) "
				                   + "FROM Person WHERE ID NOT IN (SELECT LinkID FROM Fact WHERE LinkTableID = 5 AND FactTypeID = 1);";
				state.Pos += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        OnProgressChanged(state);
				}
        
      using (SQLiteCommand cmd = connection.CreateCommand())
        {
        // Two resource scripts, each counted as one of the two extra progress steps reserved at
        // the start.
        cmd.CommandText = Resources.FixMultipleMarriageFacts;
        cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
        }
        
      using (SQLiteCommand cmd = connection.CreateCommand())
        {
        cmd.CommandText = Resources.FixNotPreferredFacts;
        cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
        }
			}
			
		/// <summary>
		/// Rebuilds the Person summary columns from Fact. It clears references to missing facts and
		/// the dates and places that depend on them, then fills empty NameFactID, SexFactID,
		/// BirthFactID, DeathFactID and MarriageFactID from matching facts. After that it runs the
		/// full-name, date-sort and preferred-relationship scripts. Records is built from counts
		/// taken before any change, so the bar reflects the work expected at the start.
		/// </summary>
		private void AnalyzePeople(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Action = DbResources.AnalyzePeopleProgress;
      long peopleCount = 0;
      long negativeOrZeroDateSortCount = 0;
      long changes;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Each group of missing-reference rows is weighted twice, once for reading and
				// once for updating. The person count and the count of non-positive date-sort rows
				// are added for the two scripts near the end of the method.
				cmd.CommandText = "SELECT COUNT(*) FROM Person";
				state.Records = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        
        cmd.CommandText = "SELECT COUNT(p.ID) FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 1 WHERE NameFactID IS NULL";
				state.Records += ((long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L)) * 2;

				cmd.CommandText = "SELECT COUNT(*) FROM Person WHERE BirthPlaceID NOT IN (SELECT ID FROM Place)";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
				cmd.CommandText = "SELECT COUNT(*) FROM Person WHERE DeathPlaceID NOT IN (SELECT ID FROM Place)";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
				cmd.CommandText = "SELECT COUNT(*) FROM Person WHERE MarriagePlaceID NOT IN (SELECT ID FROM Place)";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);

        cmd.CommandText = "SELECT COUNT(p.ID) FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 48 WHERE SexFactID IS NULL";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L) * 2;
				
        cmd.CommandText = "SELECT COUNT(p.ID) FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 2 WHERE BirthFactID IS NULL";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L) * 2;
				
        cmd.CommandText = "SELECT COUNT(p.ID) FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 3 WHERE DeathFactID IS NULL";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L) * 2;
				
        cmd.CommandText = "SELECT COUNT(p.ID) FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 4 WHERE MarriageFactID IS NULL";
				state.Records += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L) * 2;

        cmd.CommandText = "SELECT COUNT() FROM Person";
        peopleCount = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        state.Records += peopleCount;

        cmd.CommandText = "SELECT COUNT() FROM Person WHERE DeathDateSort1 <= 0 OR BirthDateSort1 <= 0 OR MarriageDateSort1 <= 0";
        negativeOrZeroDateSortCount = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        state.Records += negativeOrZeroDateSortCount;
				}

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        if(state.Cancelling) return;
       
        // Errors in this block are swallowed, so a failure leaves the remaining event types
        // uncleared and the method continues. Pos is then forced to Records whatever happened.
        try
          {
          // The fact ID is cleared before the value columns, because the next UPDATE selects on a
          // NULL fact ID. Without this order, a person whose birth fact no longer exists would
          // keep its birth date and place.
          cmd.CommandText = "UPDATE Person Set BirthFactID = NULL WHERE BirthFactID NOT IN (SELECT ID FROM Fact);";
          cmd.ExecuteNonQuery(state.CancellationToken);
          
				  // "SELECT changes()" returns the number of rows the UPDATE changed, and that
				  // number is added to both Fixed and Pos. The factID reset just before must run
				  // first, so that people whose fact has vanished are cleared too.
				  cmd.CommandText = "UPDATE Person SET BirthDate = NULL, BirthPlace = NULL, BirthPlaceID = NULL WHERE BirthFactID IS NULL AND (BirthDate IS NOT NULL OR BirthPlace IS NOT NULL OR BirthPlaceID IS NOT NULL); SELECT changes();";
				  state.Pos += changes = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
				  state.Fixed += changes;
          if(state.Cancelling) return;
          cmd.CommandText = "UPDATE Person Set DeathFactID = NULL WHERE DeathFactID NOT IN (SELECT ID FROM Fact);";
          cmd.ExecuteNonQuery(state.CancellationToken);
				  cmd.CommandText = "UPDATE Person SET DeathDate = NULL, DeathPlace = NULL, DeathPlaceID = NULL WHERE DeathFactID IS NULL AND (DeathDate IS NOT NULL OR DeathPlace IS NOT NULL OR DeathPlaceID IS NOT NULL); SELECT changes();";
				  state.Pos += changes = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
				  state.Fixed += changes;
          if(state.Cancelling) return;
          cmd.CommandText = "UPDATE Person Set MarriageFactID = NULL WHERE MarriageFactID NOT IN (SELECT ID FROM Fact);";
          cmd.ExecuteNonQuery(state.CancellationToken);
				  cmd.CommandText = "UPDATE Person SET MarriageDate = NULL, MarriagePlace = NULL WHERE MarriageFactID IS NULL AND (MarriageDate IS NOT NULL OR MarriagePlace IS NOT NULL); SELECT changes();";
				  state.Pos += changes = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
				  state.Fixed += changes;
          }
        catch(Exception)
          {
         
          }
        state.Pos = state.Records;
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Only people with a NULL NameFactID who own a fact of type 1 are read. PersonName
				// splits the fact text into the name parts written below. All matches are gathered
				// before any write, so the reader is not open during the updates.
				cmd.CommandText = "SELECT p.ID, f.ID, f.Text FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 1 WHERE NameFactID IS NULL";
				
				List<(long personId, long factId, PersonName name)> updatePersonName = new List<(long personId, long factId, PersonName name)>();
				
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long personId = reader[0].ToInt64();
						long factId = reader[1].ToInt64();
						PersonName name = new PersonName(reader[2] as string);
						
						updatePersonName.Add((personId, factId, name));
            state.Pos++;
						}
					}

        string updateCmdText = "UPDATE Person SET NameFactID = @nameFactIDParam, GivenName = @givenNameParam, FamilyName = @familyNameParam,NameSuffix = @nameSuffixParam,FullName = @fullNameParam, FullNameReversed = @fullNameReversedParam WHERE ID = @personIdParam";
        cmd.CommandText = updateCmdText;
        // The parameters are created once and only their values change per row. A cancel between
        // rows returns at once, leaving the later rows of this step and every later step of the
        // method undone.
        var factIdFixParam = new SQLiteParameter("@nameFactIDParam"); cmd.Parameters.Add(factIdFixParam);
        var givenNameFixParam = new SQLiteParameter("@givenNameParam"); cmd.Parameters.Add(givenNameFixParam);
        var familyNameFixParam = new SQLiteParameter("@familyNameParam"); cmd.Parameters.Add(familyNameFixParam);
        var nameSuffixFixParam = new SQLiteParameter("@nameSuffixParam"); cmd.Parameters.Add(nameSuffixFixParam);
        var fullNameFixParam = new SQLiteParameter("@fullNameParam"); cmd.Parameters.Add(fullNameFixParam);
        var fullNameReversedFixParam = new SQLiteParameter("@fullNameReversedParam"); cmd.Parameters.Add(fullNameReversedFixParam);
        var idFixParam = new SQLiteParameter("@personIdParam"); cmd.Parameters.Add(idFixParam);
        foreach (var fix in updatePersonName)
          {
          if(state.Cancelling) return;
          factIdFixParam.Value = fix.factId;
          givenNameFixParam.Value = fix.name.GivenName;
          familyNameFixParam.Value = fix.name.FamilyName;
          nameSuffixFixParam.Value = fix.name.NameSuffix;
          fullNameFixParam.Value = fix.name.FullName;
          fullNameReversedFixParam.Value = fix.name.FullNameReversed;
          idFixParam.Value = fix.personId;
            
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          }

        cmd.Parameters.Clear();
				
				cmd.CommandText = "UPDATE Person SET BirthPlaceID = NULL WHERE BirthPlaceID NOT IN (SELECT ID FROM Place);";
				state.Pos += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        OnProgressChanged(state);
				
				cmd.CommandText = "UPDATE Person SET DeathPlaceID = NULL WHERE DeathPlaceID NOT IN (SELECT ID FROM Place);";
				state.Pos += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        OnProgressChanged(state);
				
				cmd.CommandText = "UPDATE Person SET MarriagePlaceID = NULL WHERE MarriagePlaceID NOT IN (SELECT ID FROM Place);";
				state.Pos += (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        OnProgressChanged(state);
				}

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// A NULL sex text is stored as an empty string. When a person has several matching
				// facts, each one runs an UPDATE and the last one read stays.
				cmd.CommandText = "SELECT p.ID, f.ID, f.Text FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 48 WHERE SexFactID IS NULL";
				
				List<(long personId, long factId, string sex)> updatePersonSex = new List<(long personId, long factId, string sex)>();
				
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long personId = reader[0].ToInt64();
						long factId = reader[1].ToInt64();
						string sex = reader[2] as string;
						
						updatePersonSex.Add((personId, factId, sex));
            state.Pos ++;
						}
					}

        string updateSexCmdText = "UPDATE Person SET SexFactID = @sexFactIDParam, Sex = @sexParam WHERE ID = @personIdParam";
        cmd.CommandText = updateSexCmdText;
        var factIdSexParam = new SQLiteParameter("@sexFactIDParam"); cmd.Parameters.Add(factIdSexParam);
        var sexParam = new SQLiteParameter("@sexParam"); cmd.Parameters.Add(sexParam);
        var personIdSexParam = new SQLiteParameter("@personIdParam"); cmd.Parameters.Add(personIdSexParam);
				foreach (var fix in updatePersonSex)
					{
          if(state.Cancelling) return;
          factIdSexParam.Value = fix.factId;
          sexParam.Value = fix.sex ?? string.Empty;
          personIdSexParam.Value = fix.personId;

					cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
					}
				}

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// The inner join on Place means a birth fact without an existing place is never
				// copied into Person. The date and place text go in as read, NULL included.
				cmd.CommandText = "SELECT p.ID, f.ID, f.Date, pl.ID, pl.Name FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 2 JOIN Place pl ON pl.ID = f.PlaceID WHERE p.BirthFactID IS NULL";
				
				List<(long personId, long factId, string date, long placeId, string place)> updateBirthFacts = new List<(long personId, long factId, string date, long placeId, string place)>();
				
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long personId = reader[0].ToInt64();
						long factId = reader[1].ToInt64();
						string date = reader[2] as string;
						long placeId = reader[3].ToInt64();
						string place = reader[4] as string;
						
						updateBirthFacts.Add((personId, factId, date, placeId, place));
            state.Pos ++;
						}
					}
          
          
        string updateBirthCmdText = "UPDATE Person SET BirthFactID = @birthFactIDParam, BirthDate = @birthDateParam, BirthPlaceID = @birthPlaceIDParam, BirthPlace = @birthPlaceParam WHERE ID = @idParam";
        cmd.CommandText = updateBirthCmdText;
        var factIdBirthParam = new SQLiteParameter("@birthFactIDParam"); cmd.Parameters.Add(factIdBirthParam);
        var birthDateParam = new SQLiteParameter("@birthDateParam"); cmd.Parameters.Add(birthDateParam);
        var birthPlaceIdParam = new SQLiteParameter("@birthPlaceIDParam"); cmd.Parameters.Add(birthPlaceIdParam);
        var birthPlaceParam = new SQLiteParameter("@birthPlaceParam"); cmd.Parameters.Add(birthPlaceParam);
        var idBirthParam = new SQLiteParameter("@idParam"); cmd.Parameters.Add(idBirthParam);
        foreach (var fix in updateBirthFacts)
          {
          if(state.Cancelling) return;
          factIdBirthParam.Value = fix.factId;
          birthDateParam.Value = fix.date;
          birthPlaceIdParam.Value = fix.placeId;
          birthPlaceParam.Value = fix.place;
          idBirthParam.Value = fix.personId;
            
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          }
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = "SELECT p.ID, f.ID, f.Date, pl.ID, pl.Name FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 3 JOIN Place pl ON pl.ID = f.PlaceID WHERE p.DeathFactID IS NULL";
				
				List<(long personId, long factId, string date, long placeId, string place)> updateDeathFacts = new List<(long personId, long factId, string date, long placeId, string place)>();
				
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long personId = reader[0].ToInt64();
						long factId = reader[1].ToInt64();
						string date = reader[2] as string;
						long placeId = reader[3].ToInt64();
						string place = reader[4] as string;
						
						updateDeathFacts.Add((personId, factId, date, placeId, place));
            state.Pos ++;
						}
					}

        string updateDeathCmdText = "UPDATE Person SET DeathFactID = @deathFactIDParam, DeathDate = @deathDateParam, DeathPlaceID = @deathPlaceIDParam, DeathPlace = @deathPlaceParam WHERE ID = @personIdParam";
        cmd.CommandText = updateDeathCmdText;
        var factIdDeathParam = new SQLiteParameter("@deathFactIDParam"); cmd.Parameters.Add(factIdDeathParam);
        var deathDateParam = new SQLiteParameter("@deathDateParam"); cmd.Parameters.Add(deathDateParam);
        var deathPlaceIdParam = new SQLiteParameter("@deathPlaceIDParam"); cmd.Parameters.Add(deathPlaceIdParam);
        var deathPlaceParam = new SQLiteParameter("@deathPlaceParam"); cmd.Parameters.Add(deathPlaceParam);
        var personIdDeathParam = new SQLiteParameter("@personIdParam"); cmd.Parameters.Add(personIdDeathParam);
        foreach (var fix in updateDeathFacts)
          {
          if(state.Cancelling) return;
          factIdDeathParam.Value = fix.factId;
          deathDateParam.Value = fix.date;
          deathPlaceIdParam.Value = fix.placeId;
          deathPlaceParam.Value = fix.place;
          personIdDeathParam.Value = fix.personId;
            
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          }
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = "SELECT p.ID, f.ID, f.Date, pl.ID, pl.Name FROM Person p JOIN Fact f ON f.LinkID = p.ID AND f.LinkTableID = 5 AND f.FactTypeID = 4 JOIN Place pl ON pl.ID = f.PlaceID WHERE p.MarriageFactID IS NULL";
				
				List<(long personId, long factId, string date, long placeId, string place)> updateMarriageFacts = new List<(long personId, long factId, string date, long placeId, string place)>();
				
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long personId = reader[0].ToInt64();
						long factId = reader[1].ToInt64();
						string date = reader[2] as string;
						long placeId = reader[3].ToInt64();
						string place = reader[4] as string;
						
            updateMarriageFacts.Add((personId, factId, date, placeId, place));
						
            state.Pos ++;
						}
					}

        // Unlike birth and death, a NULL marriage date or place name is stored as an empty string.
        string updateMarriageCmdText = "UPDATE Person SET MarriageFactID = @marriageFactIDParam, MarriageDate = @marriageDateParam, MarriagePlaceID = @marriagePlaceIDParam, MarriagePlace = @marriagePlaceParam WHERE ID = @personIdParam";
        cmd.CommandText = updateMarriageCmdText;
        var factIdMarriageParam = new SQLiteParameter("@marriageFactIDParam"); cmd.Parameters.Add(factIdMarriageParam);
        var marriageDateParam = new SQLiteParameter("@marriageDateParam"); cmd.Parameters.Add(marriageDateParam);
        var marriagePlaceIdParam = new SQLiteParameter("@marriagePlaceIDParam"); cmd.Parameters.Add(marriagePlaceIdParam);
        var marriagePlaceParam = new SQLiteParameter("@marriagePlaceParam"); cmd.Parameters.Add(marriagePlaceParam);
        var personIdMarriageParam = new SQLiteParameter("@personIdParam"); cmd.Parameters.Add(personIdMarriageParam);
				foreach (var fix in updateMarriageFacts)
					{
          if(state.Cancelling) return;
          factIdMarriageParam.Value = fix.factId;
          marriageDateParam.Value = fix.date ?? string.Empty;
          marriagePlaceIdParam.Value = fix.placeId;
          marriagePlaceParam.Value = fix.place ?? string.Empty;
          personIdMarriageParam.Value = fix.personId;

					cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
					}
				}

			// Both scripts add to Pos the counts taken before the method changed anything. They
			// are not the rows the scripts actually touched.
			using (SQLiteCommand cmd = connection.CreateCommand())
        {
        cmd.CommandText = Resources.FixFullNameAndFullNameReversed;
        cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos += peopleCount;
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
        {
        cmd.CommandText = Resources.FixNegativeOrZeroValuesInPeopleDateSort;
        cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos += negativeOrZeroDateSortCount;
        }
        
			using (SQLiteCommand cmd = connection.CreateCommand())
        {
        if(state.Cancelling) return;
       
        // A failure of this script is swallowed, so AnalyzePeople itself does not throw because of
        // it.
        try
          {
          cmd.CommandText = Resources.FixPeopleWrongPreferredRelID;
          cmd.ExecuteNonQuery(state.CancellationToken);
          }
        catch(Exception)
          {
          }
        }
			}
			
		/// <summary>
		/// Merges Relationship rows that join the same two people in either order into the one with
		/// the lowest ID. A missing partner counts as 0. Child links, facts, media links and notes
		/// are moved to the surviving row before each duplicate is deleted. Progress is reported
		/// twice, first over all relationships and then over the surviving rows that absorb
		/// duplicates.
		/// </summary>
		private void AnalyzePeopleSpouses(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			state.Pos = 0;
			state.Action = DbResources.AnalyzePeopleProgress;

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = "SELECT COUNT(*) FROM Relationship";
				state.Records = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        }
        OnProgressChanged(state);
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// The FixRelationships resource script runs before duplicates are looked for.
				cmd.CommandText = Resources.FixRelationships;
				cmd.ExecuteNonQuery(state.CancellationToken);
				}

			// People ids to Relationship ids
			Dictionary<Tuple<long,long>, long> peopleMap = new Dictionary<Tuple<long, long>, long>();
			// Maps a surviving relationship ID to the IDs of the duplicates to merge into it.
			Dictionary<long,List<long>> relationshipsToRemove = new Dictionary<long, List<long>>();
      
      // Turns a NULL partner into 0, so a relationship with only one partner still gets a
      // comparable key.
      Func<SQLiteDataReader, int, long> getLongOrDefault =
        (SQLiteDataReader reader, int i) =>
          {
          if (reader == null || reader.IsDBNull(i))
            {
            return 0L;
            }
          return reader.GetInt64(i);
          };

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        // Rows with both partners NULL are left out. Ordering by ID means the first row seen for a
        // pair, which becomes the survivor, is always the lowest ID.
        cmd.CommandText = "SELECT ID, Person1ID, Person2ID FROM Relationship WHERE Person1ID IS NOT NULL OR Person2ID IS NOT NULL ORDER BY ID, Person1ID, Person2ID ASC";
        using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
          {
          while (reader.Read())
            {
            state.CancellationToken.ThrowIfCancellationRequested();
            long id = reader.GetInt64(0);
            long person1Id = getLongOrDefault(reader, 1);
            long person2Id = getLongOrDefault(reader, 2);
            var key1 = new Tuple<long, long>(person1Id, person2Id);
            var key2 = new Tuple<long, long>(person2Id, person1Id);

            // Both orderings are checked. For example, rows (10, 1, 2) and (12, 2, 1) give key
            // (1,2) mapped to 10, and row 12 finds that key as its key2, so 12 is listed for
            // merging into 10.
            if(!peopleMap.ContainsKey(key1) && !peopleMap.ContainsKey(key2))
              {
              peopleMap.Add(key1, id);
              }
            else
              {
              long otherId = peopleMap.ContainsKey(key1) ? peopleMap[key1] : peopleMap[key2];
              if(!relationshipsToRemove.ContainsKey(otherId))
                {
                relationshipsToRemove.Add(otherId, new List<long>());
                }
              relationshipsToRemove[otherId].Add(id);
              }
            state.Pos++;
            OnProgressChanged(state);
            }
          }
        }
        if (relationshipsToRemove.Count > 0)
          {
          state.Pos = 0;
          state.Action = DbResources.AnalyzePeopleProgress;
          state.Records = relationshipsToRemove.Count;
          OnProgressChanged(state);

          foreach (var item in relationshipsToRemove)
            {
            long id = item.Key;

            foreach (var relationshipId in item.Value)
              {
              // Update ChildRelationships
              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // A child link moves to the survivor unless the same child is already linked
                // there. For example, if survivor 10 already has child 7, relationship 12's link
                // to child 7 stays behind and is removed by the next statement.
                cmd.CommandText = $"UPDATE ChildRelationship " +
                                  $" SET RelationshipID = {id}" +
                                  $" WHERE ID IN (SELECT ID FROM ChildRelationship WHERE RelationshipID = {relationshipId}" +
                                  $" AND PersonID NOT IN (SELECT PersonID From ChildRelationship WHERE RelationshipID = {id}));";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // Deletes whatever child links did not move, so no child link still points at the
                // relationship about to be deleted.
                cmd.CommandText = $"DELETE FROM ChildRelationship WHERE RelationshipID = {relationshipId}";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              // Fix facts
              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // Every fact moves with no duplicate check, so the survivor may end up with two
                // facts of the same type.
                cmd.CommandText = $"UPDATE Fact SET LinkID = {id} WHERE LinkID = {relationshipId} AND LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID}";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              // Fix MediaLinks
              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // A media link moves unless the survivor already links the same media file; the
                // ones left behind are deleted next.
                cmd.CommandText = $"UPDATE MediaLink SET LinkID = {id} "
                                  + $"WHERE ID IN ( "
                                  + $"SELECT ID FROM MediaLink WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {relationshipId} "
                                  + $"AND MediaFileID NOT IN (SELECT MediaFileID From MediaLink WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {id}));";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                cmd.CommandText = $"DELETE FROM MediaLink WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {relationshipId}";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              // Fix Notes
              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // A note moves unless the survivor already has a note with the same Category, so
                // at most one note per category is carried over and the rest are deleted next.
                cmd.CommandText = $"UPDATE Note SET LinkID = {id} "
                                  + $"WHERE ID IN ( "
                                  + $"SELECT ID FROM Note WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {relationshipId} "
                                  + $"AND Category NOT IN (SELECT Category From Note WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {id}));";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                cmd.CommandText = $"DELETE FROM Note WHERE LinkTableID = {NextDbRelationshipMetaData.Table.LinkTableID} AND LinkID = {relationshipId}";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }

              // Remove Relationship record
              using (SQLiteCommand cmd = connection.CreateCommand())
                {
                // Deleted last, after every dependent row has been moved or removed.
                cmd.CommandText = $"DELETE From Relationship WHERE ID = {relationshipId}";
                cmd.ExecuteNonQuery(state.CancellationToken);
                }
              }

            state.Pos++;
            OnProgressChanged(state);
            }
          }
        }

		/// <summary>
		/// Makes sure each person with child-relationship rows has at least one marked preferred.
		/// When none is, the row with the lowest ID for that person is chosen.
		/// </summary>
		private void AnalyzeChildRelationships(SQLiteConnection connection, DbAnalyzerState state)
			{
      if (state.Cancelling) return;
			state.Pos = 0;
			state.Action = DbResources.AnalyzeChildrenProgress;

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = "SELECT COUNT(*) FROM ChildRelationship";
				state.Records = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        }

			List<long> crsToSetPreferred = new List<long>();

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Sorting by person and then by descending ID puts each person's rows together and
				// leaves the lowest ID last in the group, which is what lastCrId holds when the
				// group closes.
				cmd.CommandText = "SELECT ID, PersonID, Preferred FROM ChildRelationship ORDER BY PersonID, ID DESC";
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
				 	long lastPersonId = 0;
					// Starting at true keeps the very first group change, from the placeholder
					// person 0, from adding the placeholder ID 0.
					bool sawPreferred = true;
					long lastCrId = 0;
          
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long id = reader.GetInt64(0);
						long personId = reader.GetInt64(1);
						bool preferred = reader.GetBoolean(2);

						// A change of person closes the previous group. lastCrId still
						// holds that group's last row, which is its lowest ID.
						if (personId != lastPersonId)
							{
							if (!sawPreferred)
								{
                crsToSetPreferred.Add(lastCrId);
                TraceSources.Default.TraceInformation("Setting ChildRelationship({0}) as preferred", lastCrId);
								}

							// Reset when a new person starts, so the preferred flag of one person
							// never covers the next.
							sawPreferred = false;
							}
              
            lastCrId = id;
            lastPersonId = personId;
            sawPreferred = sawPreferred || preferred;
            state.Pos++;
            OnProgressChanged(state);
						}

					// Closes the last group, which no person change follows. For an empty table
					// sawPreferred is still true, so nothing is added.
					if (!sawPreferred)
						{
            crsToSetPreferred.Add(lastCrId);
            TraceSources.Default.TraceInformation("Setting ChildRelationship({0}) as preferred", lastCrId);
						}
					}
				}

			if (crsToSetPreferred.Count > 0)
				{
				using (SQLiteCommand cmd = connection.CreateCommand())
					{
					// One UPDATE for all the chosen rows. The IDs are longs joined into an IN
					// list.
					cmd.CommandText = string.Format("UPDATE ChildRelationship SET Preferred = 1 WHERE ID IN ({0})", string.Join(",", crsToSetPreferred));
					cmd.ExecuteNonQuery(state.CancellationToken);
					}
				}
			}
		
		/// <summary>
		/// Deletes media links whose target row is missing for five object types; links with other
		/// link table IDs are not checked. In extended mode it then rebuilds MediaLinkedCounts. Pos
		/// ends at Records, whatever was deleted.
		/// </summary>
		private void AnalyzeMedia(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
       state.Pos = 0;
      state.Action = DbResources.AnalyzeMediaLinkProgress;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        cmd.CommandText = "SELECT COUNT(*) FROM MediaLink";
        state.Records = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				foreach (var objectType in new [] {NextDbUtil.Fact,
                                           NextDbUtil.Person,
                                           NextDbUtil.Source,
                                           NextDbUtil.Relationship,
                                           NextDbUtil.MasterSource})
					{
					// For example, for Person this becomes "DELETE FROM MediaLink WHERE
					// LinkTableID = <Person's ID> AND NOT EXISTS (SELECT ID FROM Person WHERE
					// Person.ID=MediaLink.LinkID)", with the table name and link table ID taken
					// from the metadata.
					cmd.CommandText = string.Format("DELETE FROM MediaLink WHERE LinkTableID = {0} AND NOT EXISTS (SELECT ID FROM {1} WHERE {1}.ID=MediaLink.LinkID)",
					                                objectType.Table.LinkTableID,
					                                objectType.Table.TableName);
          cmd.ExecuteNonQuery(state.CancellationToken);
          }
        }

      if(_extended)
        {
        FixMediaCounts(connection, state);
        }
        state.Pos = state.Records;
      }

		/// <summary>
		/// Adds step to the count kept for (linkTableId, linkId) and creates the inner dictionary
		/// and entry on first use. A step of 0 still creates an entry holding 0.
		/// </summary>
		private void IncrementMediaCount(Dictionary<int, Dictionary<long, int>> counts, int linkTableId, long linkId, int step)
			{
			if (!counts.ContainsKey(linkTableId))
				counts.Add(linkTableId, new Dictionary<long, int>());

			if (!counts[linkTableId].ContainsKey(linkId))
				counts[linkTableId].Add(linkId, 0);

			counts[linkTableId][linkId] += step;
			}

		/// <summary>
		/// Packs two counts into one int, indirect in the high 16 bits and direct in the low 16.
		/// For example, indirect 3 and direct 2 give 3 * 65536 + 2 = 196610. The two fields stay
		/// separate only while direct is below 65536.
		/// </summary>
		private int EncodeMediaCount(int indirect, int direct)
			{
			return (indirect << 16) | direct;
			}

		/// <summary>
		/// Returns 0 for any pair never counted, so callers can add results without checking first.
		/// </summary>
		private int GetMediaCount(Dictionary<int, Dictionary<long, int>> counts, int linkTableId, long linkId)
			{
			int count = 0;

			if (counts.ContainsKey(linkTableId) && counts[linkTableId].ContainsKey(linkId))
				{
				count = counts[linkTableId][linkId];
				}

			return count;
			}

		/// <summary>
		/// Rebuilds MediaLinkedCounts for sources, facts and people from the media links. Direct
		/// counts are the links that point at the row itself. A fact's indirect count adds its
		/// sources' direct counts. A person's indirect count adds the direct and indirect counts of
		/// their own facts, of the facts of their relationships, and the direct counts of those
		/// relationships. The steps must run in this order, because each one reads counts from the
		/// earlier ones.
		/// </summary>
		private void FixMediaCounts(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			Dictionary<int, Dictionary<long, int>> directCounts = new Dictionary<int, Dictionary<long, int>>();

			using(var cmd = connection.CreateCommand())
				{
        // Counts every media link by its (LinkTableID, LinkID) pair, whatever table that points
        // at.
        cmd.CommandText = "SELECT LinkTableID, LinkID FROM MediaLink";
        using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
          {
          while (reader.Read())
            {
            state.CancellationToken.ThrowIfCancellationRequested();
            int linkTableId = reader.GetInt32(0);
            long linkId = reader.GetInt64(1);
            IncrementMediaCount(directCounts, linkTableId, linkId, 1);
            }
          }
        }

			Dictionary<int, Dictionary<long, int>> indirectCounts = new Dictionary<int, Dictionary<long, int>>();

			using(var cmd = connection.CreateCommand())
				{
				// For each citation of a fact, the cited source's direct count is added to the
				// fact. For example, two citations of a source with 3 media links give the fact an
				// indirect count of 6.
				cmd.CommandText = "SELECT LinkID, SourceID FROM SourceLink WHERE LinkTableID = @linkTableId";
				cmd.Parameters.Add("@linkTableId", DbType.Int32).Value = NextDbFactMetaData.Table.LinkTableID;
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long factId = reader.GetInt64(0);
						long sourceId = reader.GetInt64(1);
							
						IncrementMediaCount(indirectCounts, NextDbFactMetaData.Table.LinkTableID, factId, GetMediaCount(directCounts, NextDbSourceMetaData.Table.LinkTableID, sourceId));
						}
					}
				}

			using(var cmd = connection.CreateCommand())
				{
        cmd.CommandText = "SELECT ID, LinkID FROM Fact WHERE LinkTableID = @linkTableId";
        cmd.Parameters.Add("@linkTableId", DbType.Int32).Value = NextDbPersonMetaData.Table.LinkTableID;

				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long factId = reader.GetInt64(0);
						long personId = reader.GetInt64(1);

						// A person's own fact adds both its direct count and the indirect count
						// built in the previous step, which is why fact sources must be processed
						// first.
						IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, personId, GetMediaCount(directCounts, NextDbFactMetaData.Table.LinkTableID, factId));
						IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, personId, GetMediaCount(indirectCounts, NextDbFactMetaData.Table.LinkTableID, factId));
						}
					}
				}

			using(var cmd = connection.CreateCommand())
				{
        // Each fact of a relationship passes its direct and indirect counts to both partners. A
        // NULL partner is read as 0 and skipped.
        cmd.CommandText = "SELECT f.ID, r.Person1ID, r.Person2ID FROM Fact f JOIN Relationship r ON f.LinkID = r.ID WHERE LinkTableID = @linkTableId";
				cmd.Parameters.Add("@linkTableId", DbType.Int32).Value = NextDbRelationshipMetaData.Table.LinkTableID;
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long factId = reader.GetInt64(0);
						long person1Id = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
						long person2Id = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
						if (person1Id > 0)
							{
							IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, person1Id, GetMediaCount(directCounts, NextDbFactMetaData.Table.LinkTableID, factId) + GetMediaCount(indirectCounts, NextDbFactMetaData.Table.LinkTableID, factId));
							}
						if (person2Id > 0)
							{
							IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, person2Id, GetMediaCount(directCounts, NextDbFactMetaData.Table.LinkTableID, factId) + GetMediaCount(indirectCounts, NextDbFactMetaData.Table.LinkTableID, factId));
							}
						}
					}
				}
				
			using(var cmd = connection.CreateCommand())
				{
        // Media linked straight to a relationship is counted as indirect media of each partner,
        // and stays direct for the relationship itself.
        cmd.CommandText = "SELECT ID, Person1ID, Person2ID FROM Relationship ";
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long relationshipId = reader.GetInt64(0);
						long person1Id = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
						long person2Id = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
						if (person1Id > 0)
							{
							IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, person1Id, GetMediaCount(directCounts, NextDbRelationshipMetaData.Table.LinkTableID, relationshipId));
							}
						if (person2Id > 0)
							{
							IncrementMediaCount(indirectCounts, NextDbPersonMetaData.Table.LinkTableID, person2Id, GetMediaCount(directCounts, NextDbRelationshipMetaData.Table.LinkTableID, relationshipId));
							}
						}
					}
				}
							
			// Writes the packed counts to every row of Source, Fact and Person, rows with no media
			// included, which get 0. No step adds Source entries to indirectCounts, so a source's
			// value holds its direct count only.
			foreach (var nextDbObject in new [] {NextDbUtil.Source, NextDbUtil.Fact, NextDbUtil.Person})
				{
				using (SQLiteCommand cmd2 = connection.CreateCommand())
					{
					cmd2.CommandText = string.Format("SELECT ID FROM {0}", nextDbObject.Table.TableName);
						using (SQLiteDataReader reader2 = cmd2.ExecuteReader(state.CancellationToken))
							{
							using (SQLiteCommand cmd3 = connection.CreateCommand())
								{
								cmd3.CommandText = string.Format("UPDATE {0} SET MediaLinkedCounts = @count WHERE ID = @id", nextDbObject.Table.TableName);
								cmd3.Parameters.Add("@count", DbType.Int32);
								cmd3.Parameters.Add("@id", DbType.Int64);
								
								while (reader2.Read())
									{
                  state.CancellationToken.ThrowIfCancellationRequested();
									long id = reader2.GetInt64(0);
									
									cmd3.Parameters["@count"].Value = EncodeMediaCount(GetMediaCount(indirectCounts, nextDbObject.Table.LinkTableID, id), GetMediaCount(directCounts, nextDbObject.Table.LinkTableID, id));
									cmd3.Parameters["@id"].Value = id;
									
									cmd3.ExecuteNonQuery(state.CancellationToken);
									}
								}
							}
					}
				}
			}
			
		/// <summary>
		/// Cleans citations and source PIDs. It deletes SourceLink rows that do not resolve to a
		/// fact, reorders the fields of PIDs containing ":1030:", and sets PIDs beginning with
		/// "1,1006::" to NULL.
		/// </summary>
		private void AnalyzeSources(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Action = DbResources.AnalyzeCitationsProgress;
			List<long> orphanedCitations = new List<long>();

			using (var cmd = connection.CreateCommand())
				{
				// The LinkTableID test sits in the join condition, so a SourceLink whose
				// LinkTableID is not 2 never matches a fact and is selected for deletion along
				// with links to missing facts.
				cmd.CommandText = "SELECT sl.ID FROM SourceLink sl LEFT OUTER JOIN Fact f ON sl.LinkTableID = 2 AND sl.LinkID = f.ID WHERE f.ID IS NULL";

				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						orphanedCitations.Add(reader.GetInt64(0));
						}
					}
				}

			if (orphanedCitations.Count > 0)
				{
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "DELETE FROM SourceLink WHERE ID IN (" + string.Join(",", orphanedCitations) + ")";
					cmd.ExecuteNonQuery(state.CancellationToken);
					}
				}

			Dictionary<long,string> updateSourcePIDs = new Dictionary<long, string>();

			using (var cmd = connection.CreateCommand())
				{
				cmd.CommandText = "SELECT ID, PID FROM Source WHERE PID LIKE '%:1030:%'";
								
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while (reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						long id = reader.GetInt64(0);
						string pid = reader.GetString(1);
						try
							{
							// Every occurrence of "1," is removed before splitting on ':'. A value
							// that then has exactly three fields with "1030" in the middle is
							// rebuilt as "1,1030:<third>:<first>". For example, "1,A:1030:B"
							// becomes "A:1030:B" and then "1,1030:B:A". Values with any other
							// shape are left alone.
							pid = pid.Replace("1,", string.Empty);
							string[] pidSplit = pid.Split(':');
							if (pidSplit.Count() == 3 && pidSplit[1].Equals("1030"))
								{
								pid = string.Format("1,1030:{0}:{1}", pidSplit[2], pidSplit[0]);
								if (!updateSourcePIDs.ContainsKey(id))
									updateSourcePIDs.Add(id, pid);
								}
							}
						catch
							{
							}
						}
					}
				}

			if (updateSourcePIDs.Count > 0)
				{
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "UPDATE Source SET PID = @pid WHERE ID = @id";
					foreach (var item in updateSourcePIDs)
						{
            // Skips empty values. The parameters are cleared and added again for each row.
            if (!string.IsNullOrEmpty(item.Value))
            {
              cmd.Parameters.Clear();
              cmd.Parameters.Add("@pid", DbType.String).Value = item.Value;
              cmd.Parameters.Add("@id", DbType.Int64).Value = item.Key;
              cmd.ExecuteNonQuery(state.CancellationToken);
            }
					  }
					}
				}

			using (var cmd = connection.CreateCommand())
				{
				cmd.CommandText = "UPDATE Source SET PID = null WHERE PID LIKE '1,1006::%'";
				cmd.ExecuteNonQuery(state.CancellationToken);
			  }
			}
			
    /// <summary>
    /// Rebuilds every index in the database. It runs only in extended mode and inside the outer
    /// transaction.
    /// </summary>
    private void Reindex(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
			using (var cmd = connection.CreateCommand())
        {
        cmd.CommandText = "REINDEX";
        cmd.ExecuteNonQuery(state.CancellationToken);
        }
      }
      
    /// <summary>
    /// Sets the StringValue of the Setting row named SortOptions to an empty string. If no such row
    /// exists the UPDATE changes nothing.
    /// </summary>
    private static void ResetPersonSortOrder(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			using (var cmd = connection.CreateCommand())
				{
        cmd.CommandText = "UPDATE Setting SET StringValue = @val WHERE Name = @name";
        cmd.Parameters.Add("@val", DbType.String).Value = string.Empty;
        cmd.Parameters.Add("@name", DbType.AnsiString).Value = "SortOptions";
				cmd.ExecuteNonQuery(state.CancellationToken);
				}
			}

		/// <summary>
		/// Runs the SQLite_Trigger resource script. AnalyzeImplementation calls it only when the
		/// sync tables were found.
		/// </summary>
		private void VerifyTriggers(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			using (var cmd = connection.CreateCommand())
				{
        cmd.CommandText = Resources.SQLite_Trigger;
        cmd.ExecuteNonQuery(state.CancellationToken);
        }
			}

		/// <summary>
		/// Counts the tables whose names start with "Sync_". The ESCAPE clause makes the underscore
		/// literal, so a name such as "SyncX" does not match. The result is true only if the count
		/// is exactly CountOfSyncTables. Any error gives false, which turns off every
		/// sync-dependent step.
		/// </summary>
		private bool VerifySyncDatabase(SQLiteConnection connection, DbAnalyzerState state)
			{
			int syncTablesCount= 0;
			try
				{
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT count(*) as cnt FROM sqlite_master WHERE type = 'table' and name LIKE 'Sync$_%' ESCAPE '$'";

					using (SQLiteDataReader dataReader = cmd.ExecuteReader(state.CancellationToken))
						{
						if (dataReader != null && dataReader.HasRows)
              {
              if(dataReader.Read())
                {
                state.CancellationToken.ThrowIfCancellationRequested();
                syncTablesCount = dataReader.GetInt32(0);
                dataReader.Close();
                }
              }
						}
					}
				}
			catch
				{
				syncTablesCount = 0;
				}

			return syncTablesCount == CountOfSyncTables;
			}
			
		/// <summary>
		/// Explicit foreign-key checks run first and the implicit preferred-media check second.
		/// Each method logs and swallows its own errors.
		/// </summary>
		private void VerifyConstraints(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			VerifyForeignKeyConstraints(connection, state);
			VerifyImplicitConstraints(connection, state);
			}

		/// <summary>
		/// Removes or nulls rows whose references point at missing rows, table by table, with
		/// foreign-key enforcement off during the fixes. Each check selects rows through a LEFT
		/// OUTER JOIN where the reference is set but the joined ID is NULL. Each fix is applied by
		/// ID with its own command while the reader is open, and most are traced.
		/// </summary>
		private void VerifyForeignKeyConstraints(SQLiteConnection connection, DbAnalyzerState state)
			{
      
      if(state.Cancelling) return;
			TraceSources.Default.TraceInformation("Verifying database constraints");
			bool restoreForeignKeysConstraints = false;

			// Check if foreign keys are enforced
			using(var cmd = connection.CreateCommand())
				{
				cmd.CommandText = "PRAGMA foreign_keys";
				// Remembers whether enforcement was on, so the finally block turns it back on only
				// in that case.
				restoreForeignKeysConstraints = Convert.ToBoolean(cmd.ExecuteScalar(state.CancellationToken));
				}
			
			if (restoreForeignKeysConstraints)
				{
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "PRAGMA foreign_keys = false";
					cmd.ExecuteNonQuery(state.CancellationToken);
					}
				}

			try
				{
				TraceSources.Default.TraceInformation("Verifying constraints for ChildRelationship");
				using (var cmd = connection.CreateCommand())
					{
					// Missing people cause the ChildRelationship row to be deleted. For Fact, a
					// missing FactType deletes the fact while a missing Place only nulls PlaceID.
					// Links that cannot stand alone are deleted, and optional references are
					// cleared.
					cmd.CommandText = "SELECT c.ID, c.PersonID, p.ID FROM ChildRelationship c LEFT OUTER JOIN Person p ON c.PersonID = p.ID WHERE c.PersonID IS NOT NULL AND p.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long cId = reader.GetInt64(0);
							long personId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting ChildRelationship({0}) because of missing Person({1})", cId, personId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM ChildRelationship WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = cId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT c.ID, c.RelationshipID, r.ID FROM ChildRelationship c LEFT OUTER JOIN Relationship r ON c.RelationshipID = r.ID WHERE c.RelationshipID IS NOT NULL AND r.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long cId = reader.GetInt64(0);
							long relationshipId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting ChildRelationship({0}) because of missing Relationship({1})", cId, relationshipId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM ChildRelationship WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = cId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for Fact");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT f.ID, f.FactTypeID, ft.ID FROM Fact f LEFT OUTER JOIN FactType ft ON f.FactTypeID = ft.ID WHERE f.FactTypeID IS NOT NULL AND ft.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long fId = reader.GetInt64(0);
							long factTypeId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting Fact({0}) because of missing FactType({1})", fId, factTypeId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM Fact WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = fId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT f.ID, f.PlaceID, pl.ID FROM Fact f LEFT OUTER JOIN Place pl ON f.PlaceID = pl.ID WHERE f.PlaceID IS NOT NULL AND pl.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long fId = reader.GetInt64(0);
							long placeId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Fact({0}).PlaceID to null because of missing Place({1})", fId, placeId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Fact SET PlaceID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = fId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
					
				TraceSources.Default.TraceInformation("Verifying constraints for MasterSource");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT m.ID, m.RepositoryID, r.ID FROM MasterSource m LEFT OUTER JOIN Repository r ON m.RepositoryID = r.ID WHERE m.RepositoryID IS NOT NULL AND r.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long mId = reader.GetInt64(0);
							long repositoryId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting MasterSource({0}).RepositoryID to null because of missing Repository({1})", mId, repositoryId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE MasterSource SET RepositoryID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = mId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for MediaLink");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT ml.ID, ml.MediaFileID, m.ID FROM MediaLink ml LEFT OUTER JOIN MediaFile m ON ml.MediaFileID = m.ID WHERE ml.MediaFileID IS NOT NULL AND m.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long mlId = reader.GetInt64(0);
							long mediaFileId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting MediaLink({0}) because of missing MediaFile({1})", mlId, mediaFileId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM MediaLink WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = mlId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
					
				TraceSources.Default.TraceInformation("Verifying constraints for Person");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.NameFactID, f.ID FROM Person p LEFT OUTER JOIN Fact f ON p.NameFactID = f.ID WHERE p.NameFactID IS NOT NULL AND f.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long factId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).Name to null because of missing Fact({1})", pId, factId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								// Clears the name fields along with the fact reference. The birth,
								// death and marriage checks below likewise clear the dependent
								// date and place columns with their fact or place IDs.
								cmd2.CommandText = "UPDATE Person SET Name = NULL, NameFactID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.SexFactID, f.ID FROM Person p LEFT OUTER JOIN Fact f ON p.SexFactID = f.ID WHERE p.SexFactID IS NOT NULL AND f.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long factId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).Sex to null because of missing Fact({1})", pId, factId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET Sex = NULL, SexFactID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.BirthPlaceID, pl.ID FROM Person p LEFT OUTER JOIN Place pl ON p.BirthPlaceID = pl.ID WHERE p.BirthPlaceID IS NOT NULL AND pl.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long placeId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).BirthPlace to null because of missing Place({1})", pId, placeId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET BirthPlace = NULL, BirthPlaceID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}

				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.BirthFactID, f.ID FROM Person p LEFT OUTER JOIN Fact f ON p.BirthFactID = f.ID WHERE p.BirthFactID IS NOT NULL AND f.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long factId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).Birth to null because of missing Fact({1})", pId, factId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET BirthDate = NULL, BirthPlace = NULL, BirthPlaceID = NULL, BirthFactID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}

				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.DeathPlaceID, pl.ID FROM Person p LEFT OUTER JOIN Place pl ON p.DeathPlaceID = pl.ID WHERE p.DeathPlaceID IS NOT NULL AND pl.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long placeId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).DeathPlace to null because of missing Place({1})", pId, placeId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET DeathPlace = NULL, DeathPlaceID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.DeathFactID, f.ID FROM Person p LEFT OUTER JOIN Fact f ON p.DeathFactID = f.ID WHERE p.DeathFactID IS NOT NULL AND f.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long factId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).Death to null because of missing Fact({1})", pId, factId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET DeathDate = NULL, DeathPlace = NULL, DeathPlaceID = NULL, DeathFactID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.MarriagePlaceID, pl.ID FROM Person p LEFT OUTER JOIN Place pl ON p.MarriagePlaceID = pl.ID WHERE p.MarriagePlaceID IS NOT NULL AND pl.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long placeId = reader.GetInt64(1);
							
							TraceSources.Default.TraceInformation("Setting Person({0}).MarriagePlace to null because of missing Place({1})", pId, placeId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET MarriagePlace = NULL, MarriagePlaceID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}

				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.MarriageFactID, f.ID FROM Person p LEFT OUTER JOIN Fact f ON p.MarriageFactID = f.ID WHERE p.MarriageFactID IS NOT NULL AND f.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long factId = reader.GetInt64(1);
							
							TraceSources.Default.TraceInformation("Setting Person({0}).Marriage to null because of missing Fact({1})", pId, factId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET MarriageDate = NULL, MarriagePlace = NULL, MarriagePlaceID = NULL, MarriageFactID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}

				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.PreferredRelID, r.ID FROM Person p LEFT OUTER JOIN Relationship r ON p.PreferredRelID = r.ID WHERE p.PreferredRelID IS NOT NULL AND r.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long relationshipId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).PreferredRelID to null because of missing Relationship({1})", pId, relationshipId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET PreferredRelID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT p.ID, p.PreferredMediaFileID, m.ID FROM Person p LEFT OUTER JOIN MediaFile m ON p.PreferredMediaFileID = m.ID WHERE p.PreferredMediaFileID IS NOT NULL AND m.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long pId = reader.GetInt64(0);
							long mediaFileId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Person({0}).PreferredMediaFileID to null because of missing MediaFile({1})", pId, mediaFileId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Person SET PreferredMediaFileID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
								
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for PersonExternal");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT pe.ID, pe.PersonID, p.ID FROM PersonExternal pe LEFT OUTER JOIN Person p ON pe.PersonID = p.ID WHERE pe.PersonID IS NOT NULL AND p.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long peId = reader.GetInt64(0);
							long personId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting PersonExternal({0}) because of missing Person({1})", peId, personId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM PersonExternal WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = peId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
						
				TraceSources.Default.TraceInformation("Verifying constraints for Relationship");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT r.ID, r.Person1ID, p.ID FROM Relationship r LEFT OUTER JOIN Person p ON r.Person1ID = p.ID WHERE r.Person1ID IS NOT NULL AND p.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long rId = reader.GetInt64(0);
							long personId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Relationship({0}).Person1ID to null because of missing Person({1})", rId, personId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Relationship SET Person1ID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = rId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
					
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT r.ID, r.Person2ID, p.ID FROM Relationship r LEFT OUTER JOIN Person p ON r.Person2ID = p.ID WHERE r.Person2ID IS NOT NULL AND p.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long rId = reader.GetInt64(0);
							long personId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Setting Relationship({0}).Person2ID to null because of missing Person({1})", rId, personId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Relationship SET Person2ID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = rId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for Source");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT s.ID, s.MasterSourceID, ms.ID FROM Source s LEFT OUTER JOIN MasterSource ms ON s.MasterSourceID = ms.ID WHERE s.MasterSourceID IS NOT NULL AND ms.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							// Missing master sources are nulled without a trace message, unlike
							// the other checks.
							long sId = reader.GetInt64(0);
						
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "UPDATE Source SET MasterSourceID = NULL WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = sId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for SourceLink");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT c.ID, c.SourceID, s.ID FROM SourceLink c LEFT OUTER JOIN Source s ON c.SourceID = s.ID WHERE c.SourceID IS NOT NULL AND s.ID IS NULL";

					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long slId = reader.GetInt64(0);
							long sourceId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting SourceLink({0}) because of missing Source({1})", slId, sourceId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM SourceLink WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = slId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}

				TraceSources.Default.TraceInformation("Verifying constraints for TagLink");
				using (var cmd = connection.CreateCommand())
					{
					cmd.CommandText = "SELECT tl.ID, tl.TagID, t.ID FROM TagLink tl LEFT OUTER JOIN Tag t ON tl.TagID = t.ID WHERE tl.TagID IS NOT NULL AND t.ID IS NULL";
					
					using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
						{
						while(reader.Read())
							{
              state.CancellationToken.ThrowIfCancellationRequested();
							long tlId = reader.GetInt64(0);
							long tagId = reader.GetInt64(1);
              
							TraceSources.Default.TraceInformation("Deleting TagLink({0}) because of missing Tag({1})", tlId, tagId);
							
							using (var cmd2 = connection.CreateCommand())
								{
								cmd2.CommandText = "DELETE FROM TagLink WHERE ID = @id";
	              cmd2.Parameters.Add("@id", DbType.Int64).Value = tlId;
	              cmd2.ExecuteNonQuery(state.CancellationToken);
								}
							}
						}
					}
				}
			catch(Exception err)
				{
				// An exception stops the remaining checks and is logged as a warning with its
				// HRESULT. It is not rethrown, so AnalyzeImplementation continues with the next
				// pass.
				TraceSources.Default.TraceEvent(TraceEventType.Warning, Marshal.GetHRForException(err), err.ToString());
				}
			finally
				{
				if (restoreForeignKeysConstraints)
					{
					// Runs even after a failure, so enforcement is turned back on only if it was
					// on at the start.
					using (var cmd = connection.CreateCommand())
						{
						cmd.CommandText = "PRAGMA foreign_keys = true";
						cmd.ExecuteNonQuery(state.CancellationToken);
						}
					}

				TraceSources.Default.TraceInformation("Done verifying database constraints");
				}
			}

		/// <summary>
		/// Clears a person's PreferredMediaFileID when no media link from that person to that file
		/// exists, even though the file itself may exist. Errors are logged and swallowed like the
		/// explicit checks.
		/// </summary>
		private void VerifyImplicitConstraints(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;

			TraceSources.Default.TraceInformation("Verifying implicit constraints");
			try
				{
        TraceSources.Default.TraceInformation("Verifying constraints for Person");
        using (var cmd = connection.CreateCommand())
          {
          // The join demands a media link for this person, of the Person link table, pointing at
          // the same file. A NULL ml.LinkID marks a preferred file the person does not link.
          cmd.CommandText = @"SELECT p.ID, p.PreferredMediaFileID, ml.MediaFileID FROM Person p LEFT OUTER JOIN MediaLink ml ON p.ID = ml.LinkID AND p.PreferredMediaFileID = ml.MediaFileID AND ml.LinkTableID = @linkTableId WHERE p.PreferredMediaFileID IS NOT NULL AND ml.LinkID IS NULL";
          cmd.Parameters.Add("@linkTableId", DbType.Int32).Value = NextDbPersonMetaData.Table.LinkTableID;

          using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
            {
            while (reader.Read())
              {
              state.CancellationToken.ThrowIfCancellationRequested();
              long pId = reader.GetInt64(0);
              long mediaFileId = reader.GetInt64(1);

              TraceSources.Default.TraceInformation("Setting Person({0}).PreferredMediaFileID to null because of missing MediaLink for MediaFile({1})", pId, mediaFileId);

              using (var cmd2 = connection.CreateCommand())
                {
                cmd2.CommandText = "UPDATE Person SET PreferredMediaFileID = NULL WHERE ID = @id";
                cmd2.Parameters.Add("@id", DbType.Int64).Value = pId;
                cmd2.ExecuteNonQuery(state.CancellationToken);
                }
              }
            }
          }
        }
			catch(Exception err)
				{
				TraceSources.Default.TraceEvent(TraceEventType.Warning, Marshal.GetHRForException(err), err.ToString());
				}
			finally
				{
				TraceSources.Default.TraceInformation("Done verifying implicit constraints");
				}
			}
    
    private void FixDynamicFilterItems(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
      // All the work is done by FilterJsonNameFixer on this connection, with the state's token and
      // null as the last argument.
      FilterJsonNameFixer.FixDynamicFilterItems(connection, state.CancellationToken, null);
      }

     /// <summary>
     /// Runs the FixNegativeIDs resource script in its own nested transaction. A failure rolls back
     /// only this script and is swallowed, so the analysis goes on and Pos stays 0 of 1.
     /// </summary>
     private void FixNegativeIDs(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Records = 1;
			using (SQLiteTransaction transaction = connection.BeginTransaction())
        {
        using (SQLiteCommand cmd = connection.CreateCommand())
          {
          if(state.Cancelling) return;
          try
            {
            cmd.CommandText = Resources.FixNegativeIDs;
            cmd.ExecuteNonQuery(state.CancellationToken);
            state.Pos++;
            transaction.Commit();
            }
          catch(Exception)
            {
            transaction.Rollback();
            }
          }
        }
		  }


    /// <summary>
    /// Raises the SQLITE_SEQUENCE value of nine tables to the largest ID in use. Each value is the
    /// largest of the table's MAX(ID), its current sequence and, when the sync tables exist, the
    /// largest number parsed from the matching sync table's ftmid. Records is 12, one for each
    /// statement below. Any error is swallowed and the remaining statements are skipped.
    /// </summary>
    private void FixMaxId(SQLiteConnection connection, DbAnalyzerState state, bool doesSyncTablesExist)
      {
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Records = 12;
      using (SQLiteCommand cmd = connection.CreateCommand())
        {
        if(state.Cancelling) return;
        try
          {
          cmd.CommandText = "CREATE TEMPORARY TABLE IF NOT EXISTS maxid_temp (name, maxid);";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          // Each "case when count(*) > 0" turns an empty table into 0 instead of NULL, so the
          // outer max() always has a number. A table with no sequence row also gives 0.
          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Person', (select max((select case when count(*) > 0 then max(id) else 0 end from Person)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_Person)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Person')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          // The nested replace and rtrim take the text after the last underscore. For example,
          // "12_34" gives rtrim("12_34", "1234") = "12_", and removing "12_" leaves "34".
          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Relationship', (select max((select case when count(*) > 0 then max(id) else 0 end from Relationship)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(replace(ftmid, rtrim(ftmid, replace(ftmid, '_', '' )), '') as integer)) else 0 end from Sync_Relationship)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Relationship')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          // With ltrim, the text from the first underscore is removed instead. For example,
          // "12_34" gives ltrim = "_34", and removing it leaves "12". Fact and Source use this
          // form, Relationship the rtrim form.
          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Fact', (select max((select case when count(*) > 0 then max(id) else 0 end from Fact)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(replace(ftmid, ltrim(ftmid, replace(ftmid, '_', '' )), '') as integer)) else 0 end from Sync_Fact)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Fact')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('WebLink', (select max((select case when count(*) > 0 then max(id) else 0 end from WebLink)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_WebLink)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='WebLink')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Note', (select max((select case when count(*) > 0 then max(id) else 0 end from Note)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_Note)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Note')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Repository', (select max((select case when count(*) > 0 then max(id) else 0 end from Repository)" +
                  (doesSyncTablesExist?", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_Repository)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Repository')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          // The sync table does not always share the row table's name: MasterSource reads
          // Sync_Source, Source reads Sync_Citation and MediaFile reads Sync_Artifact.
          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('MasterSource', (select max((select case when count(*) > 0 then max(id) else 0 end from MasterSource)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_Source)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='MasterSource')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('Source', (select max((select case when count(*) > 0 then max(id) else 0 end from Source)" +
                  (doesSyncTablesExist?", (select case when count(*) > 0 then max(cast(replace(ftmid, ltrim(ftmid, replace(ftmid, '_', '' )), '') as integer)) else 0 end from Sync_Citation)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='Source')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos++;

          cmd.CommandText = "insert into maxid_temp (name, maxid) values ('MediaFile', (select max((select case when count(*) > 0 then max(id) else 0 end from MediaFile)" +
                  (doesSyncTablesExist? ", (select case when count(*) > 0 then max(cast(ftmid as integer)) else 0 end from Sync_Artifact)":"") +
                  ", (select case when count(*) > 0 then seq else 0 end from SQLITE_SEQUENCE where name='MediaFile')) as maxid));";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;

          // First drops the results that are 0 or already equal to the stored sequence, then
          // replaces the sequence rows of the remaining names. Only tables whose sequence has to
          // change are rewritten.
          cmd.CommandText = "delete from maxid_temp where maxid == 0 or name in (select s.name from MAIN.SQLITE_SEQUENCE s, maxid_temp m where s.seq == m.maxid and s.name == m.name);"+
                              "delete from MAIN.SQLITE_SEQUENCE where name in (select name from maxid_temp);"+
                              "insert into MAIN.SQLITE_SEQUENCE select name, maxid as seq from maxid_temp; ";

          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;

          cmd.CommandText = "DROP TABLE IF EXISTS maxid_temp;";
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          }
        catch(Exception)
          {
          }
        }
      }
      
    /// <summary>
    /// Runs the FixCitationReferences resource script, only when the sync tables exist, as read
    /// from the field VerifySyncDatabase set.
    /// </summary>
    private void FixCitationReferences(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
      if(!_doesSyncTablesExist)
        return;
      using (SQLiteCommand cmd = connection.CreateCommand())
        {
        cmd.CommandText = Resources.FixCitationReferences;
        cmd.ExecuteNonQuery(state.CancellationToken);
        }
      }

		/// <summary>
		/// Counts notes with NULL text for progress, then runs the FixNotes script in a nested
		/// transaction. When the sync tables exist it also runs FixEmptySyncNotes in a second one.
		/// Each script's failure rolls back only that script and is swallowed.
		/// </summary>
		private void FixNotes(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
      long notesCount = 0;
      state.Pos = 0;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        state.Records ++;
				cmd.CommandText = "SELECT COUNT(*) FROM Note WHERE NoteText IS NULL";
				// Records is overwritten with the NULL-text count, and one more step is added when
				// the sync script will run.
				state.Records = notesCount = (long)(cmd.ExecuteScalar(state.CancellationToken) ?? 0L);
        if(_doesSyncTablesExist)
          {
          state.Records ++;
          }
        OnProgressChanged(state);
				}

			using (SQLiteTransaction transaction = connection.BeginTransaction())
        {
				using (SQLiteCommand cmd = connection.CreateCommand())
					{
          if(state.Cancelling) return;
          try
            {
            cmd.CommandText = Resources.FixNotes;
            cmd.ExecuteNonQuery(state.CancellationToken);
            state.Pos += notesCount;

            transaction.Commit();
            OnProgressChanged(state);
            }
          catch(Exception)
            {
            transaction.Rollback();
            }
          }
        }

      if(! state.Cancelling && _doesSyncTablesExist)
        {
			  using (SQLiteTransaction transaction = connection.BeginTransaction())
          {
				  using (SQLiteCommand cmd = connection.CreateCommand())
					  {
            try
              {
              cmd.CommandText = Resources.FixEmptySyncNotes;
              cmd.ExecuteNonQuery(state.CancellationToken);
              state.Pos ++;
              transaction.Commit();
              OnProgressChanged(state);

              }
            catch(Exception)
              {
              transaction.Rollback();
              }
            }
          }
        }
		  }


    /// <summary>
    /// Runs the FixConstraints resource script as one progress step, in its own nested transaction.
    /// A failure rolls it back and is swallowed.
    /// </summary>
    private void FixConstraints(SQLiteConnection connection, DbAnalyzerState state)
      {
      if(state.Cancelling) return;
      state.Pos = 0;
      state.Records = 1;
      OnProgressChanged(state);
			using (SQLiteTransaction transaction = connection.BeginTransaction())
        {
				using (SQLiteCommand cmd = connection.CreateCommand())
          {
          try
            {
            cmd.CommandText = Resources.FixConstraints;
            cmd.ExecuteNonQuery(state.CancellationToken);
                        state.Pos ++;

            transaction.Commit();
            OnProgressChanged(state);
            }
          catch(Exception)
            {
            transaction.Rollback();
            }
          }
        }
      }
		/// <summary>
		/// Runs the FixPersonSex resource script as a single progress step. Unlike most passes it
		/// does not check state.Cancelling first, and a failure propagates and rolls back the outer
		/// transaction.
		/// </summary>
		private void FixPersonSex(SQLiteConnection connection, DbAnalyzerState state)
			{
			state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FixPersonSex;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}
			}

		/// <summary>
		/// Runs the FixPersonExternal resource script as a single progress step, with no cancel
		/// check and no local error handling.
		/// </summary>
		private void FixPersonExternal(SQLiteConnection connection, DbAnalyzerState state)
			{
      state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FixPersonExternal;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}
			}

		/// <summary>
		/// Runs the FixFactTypes resource script as a single progress step, with no cancel check
		/// and no local error handling.
		/// </summary>
		private void FixFactTypes(SQLiteConnection connection, DbAnalyzerState state)
			{
      state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FixFactTypes;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}
			}

		/// <summary>
		/// The last pass. It drops every backup table whose name matches the pattern, runs the
		/// empty-place, duplicate-place and final fixer scripts, runs the album script when both
		/// AWNode tables exist and the sync fixer when the sync tables exist, and finishes with
		/// ANALYZE. Each script is its own one-step progress phase.
		/// </summary>
		private void FixFinalError(SQLiteConnection connection, DbAnalyzerState state, bool doesSyncTablesExist)
			{
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Upper on both sides makes the match case-insensitive. In LIKE, each underscore
				// in the pattern matches any single character, not only a literal underscore.
				cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND upper(name) LIKE upper('Backup_SordetDataProvider_%')";
				
				List<string> tables = new List<string>();
				
				// Names are collected first so that no DROP runs while the reader on sqlite_master
				// is still open.
				using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
					{
					while(reader.Read())
						{
            state.CancellationToken.ThrowIfCancellationRequested();
						tables.Add(reader.GetString(0));
						}
					}

				foreach (string table in tables)
					{
					// The name is quoted as an identifier with embedded quotes doubled. For
					// example, a name containing a"b is dropped as "a""b".
					cmd.CommandText = "DROP TABLE \"" + table.Replace("\"", "\"\"") + "\"";
					cmd.ExecuteNonQuery(state.CancellationToken);
					}
				}

      state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FixEmptyPlace;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}

      state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FixPlaceDuplicate;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}

      state.Pos = 0;
      state.Records = 1;
      
      // Materialised into a set so the lookups below do not keep a reader open on the connection.
      var tableNames = GetTableList(connection).ToHashSet();
      
      // The album script runs only when both tables exist; otherwise Pos stays 0 of 1 for this
      // phase.
      if (tableNames.Contains("AWNode") && tableNames.Contains("AWNodeMedia"))
        {
        using (SQLiteCommand cmd = connection.CreateCommand())
          {
          cmd.CommandText = Resources.FixEmptyAWAlbums;
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          OnProgressChanged(state);
          }
        }
      
      state.Pos = 0;
      state.Records = 1;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				cmd.CommandText = Resources.FinalErrorFixer;
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}

			if(doesSyncTablesExist)
        {
        state.Pos = 0;
        state.Records = 1;
        
        using (SQLiteCommand cmd = connection.CreateCommand())
				  {
          cmd.CommandText = Resources.FinalSyncErrorFixer;
          cmd.ExecuteNonQuery(state.CancellationToken);
          state.Pos ++;
          OnProgressChanged(state);
          }
        }

			using (SQLiteCommand cmd = connection.CreateCommand())
				{
				// Refreshes the query planner statistics as the final step, after every change the
				// analysis made.
				cmd.CommandText = "ANALYZE";
				cmd.ExecuteNonQuery(state.CancellationToken);
        state.Pos ++;
        OnProgressChanged(state);
				}
			}

		/// <summary>
		/// Finds Sync_State rows whose FtmId is not stored as a blob and writes the value back
		/// through a Guid parameter. It runs only when the sync tables exist. Any error is
		/// swallowed, leaving the rows not yet rewritten as they are.
		/// </summary>
		private void FixInvalidColumnTypes(SQLiteConnection connection, DbAnalyzerState state, bool doesSyncTablesExist)
			{
			if(state.Cancelling || !doesSyncTablesExist)
        return;
      state.Pos = 0;
      state.Records = 2;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
        if(state.Cancelling) return;
          try
            {
            // typeof separates values stored as text, integer, real or NULL from blobs, so only
            // rows not already stored as blobs are read.
            cmd.CommandText = "select ID, FtmId from Sync_State where typeof(FtmId) != 'blob'";

            List<(long id, object guid)> invalidGuids = new List<(long id, object guid)>();

            using (SQLiteDataReader reader = cmd.ExecuteReader(state.CancellationToken))
              {
              while(reader.Read())
                {
                state.CancellationToken.ThrowIfCancellationRequested();
                invalidGuids.Add((reader.GetValue(0).ToInt64(),reader.GetValue(1)));
                }
              }
              
            state.Pos ++;
            OnProgressChanged(state);

            foreach(var item in invalidGuids)
              {
              Guid newId;
              var storedId = item.guid;
              
              // A value already read as a Guid is used as is. A string must parse as a Guid.
              // Anything else, such as an integer or NULL, makes "as string" yield null, so
              // TryParse fails and the row is skipped.
              if(storedId is Guid)
                {
                newId = (Guid)storedId;
                }
              else
                {
                if(!Guid.TryParse(storedId as string, out newId))
                  {
                  continue;
                  }
                }
                

              // Positional parameters are bound in order, the Guid first and the row ID second.
              // The list is cleared each time because the same command is reused.
              cmd.CommandText = "update Sync_State set FtmId = ? where id = ?";
              cmd.Parameters.Clear();
              cmd.Parameters.Add(new SQLiteParameter(){Value = newId});
              cmd.Parameters.Add(new SQLiteParameter(){Value = item.id});
              cmd.ExecuteNonQuery(state.CancellationToken);
              }
              
            state.Pos ++;
            OnProgressChanged(state);
            }
          catch(Exception)
            {
            }
          }
			}
			
    /// <summary>
    /// Deletes Publication rows whose Xml, cast to a blob, fails
    /// IsByteSequenceValidForUTF8Decoding. That function has to be available on the connection, or
    /// the statement fails and the outer transaction rolls back. Runs only in extended mode.
    /// </summary>
    private void FixInvalidUTF8Strings(SQLiteConnection connection, DbAnalyzerState state)
			{
      if(state.Cancelling) return;
			using (SQLiteCommand cmd = connection.CreateCommand())
				{
          cmd.CommandText = "DELETE FROM Publication WHERE NOT IsByteSequenceValidForUTF8Decoding(cast(Xml as blob)); ";
          cmd.ExecuteNonQuery(state.CancellationToken);
        }
      }

		/// <summary>
		/// VerifySyncDatabase treats the sync schema as present only when exactly this many Sync_
		/// tables exist; a count of 15 or 17 both give false.
		/// </summary>
		private const int CountOfSyncTables = 16;
		/// <summary>
		/// Set only in the constructor, and read by AnalyzeImplementation, AnalyzeFacts and
		/// AnalyzeMedia.
		/// </summary>
		private bool _extended;
		/// <summary>
		/// Stays false until VerifySyncDatabase runs in AnalyzeImplementation. It is assigned again
		/// on every run, including the run after a repair.
		/// </summary>
		private bool _doesSyncTablesExist;
    /// <summary>
    /// Every pass runs through the single ExecuteSync call on this queue, so all of them share one
    /// connection and one outer transaction.
    /// </summary>
    private readonly IDatabaseQueue _dbQueue;
	}
}
