/*
 * Implements IAsyncDb with fixed results and no storage. Queries and table reads return new empty
 * lists, Execute and CountTable return 0, and the insert methods report 1 whatever they are given.
 * Delete reports false, GetTableName returns Fake, and the SQL helpers return empty results.
 * TryGetDb is the one method that builds a connection object.
 */
using SQLite;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;

namespace PelsaRix
{
    public class FakeAsyncDb : IAsyncDb
    {
        public Task<SQLite.SQLiteAsyncConnection> DbTask { get; set; }

        public void Dispose() { }

        public Task<SQLiteAsyncConnection> TryGetDb() {
            // A new connection object is created on every call, each for the same database name.
            return Task.FromResult<SQLiteAsyncConnection>(new SQLiteAsyncConnection("fake", true));
        }
        public Task<IEnumerable<T>> Query<T>(string query, params object[] args) where T : new() {
            return Task.FromResult<IEnumerable<T>>(new List<T>());
        }
        public Task<int> Execute(string template, params object[] args) {
            return Task.FromResult(0);
        }
        /// <summary>
        /// Reports 1 without looking at the item or items, so a caller counting rows sees one per
        /// call.
        /// </summary>
        public Task<int> InsertOrReplace(object item, SQLiteAsyncConnection conn = null) {
            return Task.FromResult(1);
        }
        public Task<int> InsertOrReplaceAll(IEnumerable<object> items, SQLiteAsyncConnection conn = null) {
            return Task.FromResult(1);
        }
        public Task<int> InsertAll(IEnumerable items) {
            return Task.FromResult(1);
        }
        public Task<IEnumerable<T>> GetTable<T>() where T : new() {
            return Task.FromResult<IEnumerable<T>>(new List<T>());
        }
        public Task<int> CountTable<T>() where T : new() {
            return Task.FromResult(0);
        }
        public Task<bool> Delete<T>(IEnumerable<string> ids, SQLiteAsyncConnection conn = null) {
            return Task.FromResult<bool>(false);
        }

		public string GetTableName<T>()
		{
			return "Fake";
        }

        public string BuildSQLStatement(string template, params object[] args)
        {
            return "";
        }

        public IEnumerable<string> RetrieveArgumentString(object[] args)
        {
            return new List<string>();
        }

        public IEnumerable<object> FlattenArguments(object[] args)
        {
            return new List<object>();
        }
    }
}
