/*
 * Reads and writes records of type T in an SQLite store for one organization, leaving query text,
 * record wrapping and change notification to a ModelRepository<T>. Initialize must run first,
 * because it sets the Id and the IAsyncDb that every read and write uses. Id lists are split into
 * batches no larger than BuildTimeConstants.MaxSqlVariables, so each statement stays within
 * SQLite's variable limit. Writes give a model a new GUID when its Id is null, and report the
 * changed Ids to the ModelRepository together with this repository's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
	public class OrgModelRepository<T> where T : IRecordType, new()
	{
		protected OrganizationHandlesRepository OrganizationHandlesRepository { get; }

		protected ILogPrinter Logger { get; }

		public ModelRepository<T> ModelRepository { get; }

		public string Id { get; private set; }

		protected IAsyncDb AsyncDb { get; private set; }

		public JsonSerializer JsonSerializer { get; }

		/// <summary>
		/// Virtual so a subclass can take its sync repository from another source; it is read on
		/// each access, so it follows whatever the handles repository currently holds.
		/// </summary>
		public virtual OrgSyncRepository SyncRepository => OrganizationHandlesRepository.CurrentSyncRepository;

		public OrgModelRepository(
			OrganizationHandlesRepository orgHandles,
			ILogPrinter logger,
			ModelRepository<T> modelRepo)
		{
			OrganizationHandlesRepository = orgHandles;
			Logger = logger;
			ModelRepository = modelRepo;

			// One serializer, built with UnderscoreContractResolver, is shared by every token
			// deserialization in SyncTable, here and in subclasses.
			JsonSerializer = new JsonSerializer
			{
				ContractResolver = new UnderscoreContractResolver()
			};
		}

		public virtual void Initialize(string id, IAsyncDb db)
		{
			Id = id;
			AsyncDb = db;
		}

		public virtual Task<IEnumerable<T>> FindAll()
		{
			return AsyncDb.Query<T>(ModelRepository.FindAllQuery);
		}

		/// <summary>
		/// Calls handleBatch with each full batch of batchSize ids and then once with any
		/// remainder, awaiting each call before the next; for example, 2000 ids with a batchSize of
		/// 999 give batches of 999, 999 and 2. The same list instance is passed each time and is
		/// cleared after each full batch, so a handler must copy anything it keeps. Empty input
		/// makes no call.
		/// </summary>
		private async Task ForBatchesIn(IEnumerable<string> ids, int batchSize, Func<IEnumerable<string>, Task> handleBatch)
		{
			using (var enumerator = ids.GetEnumerator())
			{
				var batch = new List<string>();

				while(enumerator.MoveNext())
				{
					batch.Add(enumerator.Current);

					if (batch.Count == batchSize)
					{
						await handleBatch(batch);
						batch.Clear();
					}
				}

				if (batch.Any())
				{
					await handleBatch(batch);
				}
			}
		}

		public virtual async Task<IEnumerable<T>> FindAllById(IEnumerable<string> ids)
		{
			var results = new List<T>();

			await ForBatchesIn(ids, BuildTimeConstants.MaxSqlVariables, async (batch) => {
				var batchResults = await FindAllByIdLimited(batch);
				results.AddRange(batchResults);
			});

			return results;
		}

		public virtual Task<IEnumerable<T>> FindAllByIdLimited(IEnumerable<string> ids)
		{
			if (ids.Count() > BuildTimeConstants.MaxSqlVariables)
			{
				throw new ApplicationException("SQLite doesn't support queries with greater than 999 variables.");
			}

			// The model query is wrapped as a subquery so the Id filter applies to its result; the
			// doubled braces leave a literal {0} in the SQL, which is passed along with ids to
			// AsyncDb.Query.
			var sql = $@"
        SELECT *
        FROM (
          {ModelRepository.FindAllQuery}
        ) WHERE Id IN {{0}}
      ";

			return AsyncDb.Query<T>(sql, ids);
		}

		public virtual async Task<T> FindById(string id)
		{
			// Returns default(T) when no row has this Id.
			return (await FindAllById(new [] { id })).FirstOrDefault();
		}

		public async Task<int> DeleteAllById(IEnumerable<string> ids)
		{
			var count = 0;

			await ForBatchesIn(ids, BuildTimeConstants.MaxSqlVariables, async (batch) => {
				// The += never overlaps with another batch, because ForBatchesIn awaits each
				// handler before starting the next.
				count += await DeleteAllByIdLimited(batch);
			});

			return count;
		}

		public virtual async Task<int> DeleteAllByIdLimited(IEnumerable<string> ids)
		{
			if (ids.Count() > BuildTimeConstants.MaxSqlVariables)
			{
				throw new ApplicationException("SQLite doesn't support queries with greater than 999 variables.");
			}

			// An empty batch returns 0 without touching the database or notifying the
			// ModelRepository.
			if (!ids.Any())
			{
				return 0;
			}

			var tableName = AsyncDb.GetTableName<T>();
		
			var sql = $@"
				DELETE FROM {tableName} WHERE Id IN {{0}}
			";
			var result = await AsyncDb.Execute(sql, ids);

			ModelRepository.DidDeleteModels(ids, Id);

		
			return result;
		}

		public virtual async Task<int> DeleteById(string id)
		{
			return await DeleteAllById(new [] { id });
		}

		public virtual async Task<int> InsertOrReplace(T model)
		{
			object wrappedRecord = null;

			// A null Id is replaced by a new GUID on the caller's own object, so the model carries
			// its stored key afterwards.
			model.Id = model.Id ?? Guid.NewGuid().ToString();
			wrappedRecord = ModelRepository.WrapRecordForWriting(model, wrappedRecord);

			var result = await AsyncDb.InsertOrReplace(wrappedRecord);
			ModelRepository.DidUpsertModels(new [] { model.Id }, Id);

			return result;
		}

		public virtual async Task<int> InsertAll(IEnumerable<T> models)
		{
			// Returns 0 both for empty input and when no database is available, so a 0 does not
			// show which of the two happened.
			if (!models.Any())
			{
				return 0;
			}

			var db = await AsyncDb.TryGetDb();
			if (db == null)
			{
				return 0;
			}

			int count = 0;

			await db.RunInTransactionAsync((syncConn) =>
			{
				count = InsertAll(models, syncConn);
			});

			return count;
		}

		/// <summary>
		/// Uses the caller's connection and transaction, inserts with Insert rather than
		/// InsertOrReplace, and notifies from inside the transaction callback when it is reached
		/// from the async overload.
		/// </summary>
		public virtual int InsertAll(IEnumerable<T> models, SQLiteConnection conn)
		{
			object wrappedRecord = null;

			foreach (var model in models)
			{
				model.Id = model.Id ?? Guid.NewGuid().ToString();
				// The wrapper made for the previous model is passed back in each time; the first
				// call gets null.
				wrappedRecord = ModelRepository.WrapRecordForWriting(model, wrappedRecord);
				conn.Insert(wrappedRecord);
			}

			ModelRepository.DidUpsertModels(models.Select(m => m.Id), Id);

			return models.Count();
		}

		public virtual async Task<int> InsertOrReplaceAll(IEnumerable<T> models)
		{
			if (!models.Any())
			{
				return 0;
			}

			var db = await AsyncDb.TryGetDb();
			if (db == null)
			{
				return 0;
			}

			int count = 0;

			await db.RunInTransactionAsync((syncConn) =>
			{
				count = InsertOrReplaceAll(models, syncConn);
			});

			// Notification happens here, after the transaction, because the connection overload
			// below does not notify.
			ModelRepository.DidUpsertModels(models.Select(m => m.Id), Id);

			return count;
		}

		public virtual int InsertOrReplaceAll(IEnumerable<T> models, SQLiteConnection conn)
		{
			object wrappedRecord = null;

			foreach (var model in models)
			{
				model.Id = model.Id ?? Guid.NewGuid().ToString();
				wrappedRecord = ModelRepository.WrapRecordForWriting(model, wrappedRecord);
				conn.InsertOrReplace(wrappedRecord);
			}

			return models.Count();
		}

		public virtual async Task<bool> SyncTable
		(
			JToken token )
		{
			var start = DateTime.UtcNow;
			var localStart = DateTime.Now;

			var db = await AsyncDb.TryGetDb();
			if (db == null || token == null)
				return false;

			var upserted = new List<T>();
			var removed = new List<T>();

			try
			{
				switch (token.Type)
				{
					case JTokenType.Object:
						{
							// Only an explicit true in deleted_at marks a deletion; a missing or
							// null value means upsert.
							if (token.Value<bool?>("deleted_at") != true)
							{
								upserted.Add(token.ToObject<T>(JsonSerializer));
							}
							else
							{
								removed.Add(token.ToObject<T>(JsonSerializer));
							}
						}
					break;
					case JTokenType.Array:
					{
							// For example, [{id:a},{id:b,deleted_at:true}] gives upserted [a] and
							// removed [b].
							upserted = token.Children()
								.Where(t => t.Value<bool?>("deleted_at") != true)
								.Select(t => t.ToObject<T>(JsonSerializer))
								.ToList();
							
							removed = token.Children()
								.Where(t => t.Value<bool?>("deleted_at") == true)
								.Select(t => t.ToObject<T>(JsonSerializer))
								.ToList();
						}
					break;
					default:
						Console.WriteLine("ERROR: Unknown token tupe {0}", token.Type);
						return false;
				}
			}
			catch (Exception x)
			{
				// Any deserialization failure returns false before anything is written.
				Console.WriteLine($"ERROR: Failed to deserialize {AsyncDb.GetTableName<T>()}: {token}. Error: {x.Message}");
				return false;
			}

			try
			{
				// Upserts and deletes commit in one transaction, and listeners are notified only
				// after it completes.
				await Task.Run(async () => {

					await db.RunInTransactionAsync((_conn) =>
					{
						object wrappedRecord = null;

						foreach (var rec in upserted)
						{
							rec.Id = rec.Id ?? Guid.NewGuid().ToString();
							wrappedRecord = ModelRepository.WrapRecordForWriting(rec, wrappedRecord);
							_conn.InsertOrReplace(wrappedRecord);
						}

						foreach (var rec in removed)
						{
							_conn.Delete<T>(rec.Id);
						}
					});

					ModelRepository.DidUpsertModels(upserted.Select(u => u.Id), Id);
					ModelRepository.DidDeleteModels(removed.Select(c => c.Id), Id);

					var elapsedMs = (DateTime.Now - localStart).TotalMilliseconds;

				});

				return true;
			}

			catch
			{
 				throw;
			}
		}

	}
}
