/*
 * Async SQLite access contract built around a Task<SQLiteAsyncConnection>. Query returns typed
 * rows for any T with a parameterless constructor, and the write and count methods return
 * Task<int>. Several write methods take an optional connection.
 */
using System;
using System.Threading.Tasks;
using SQLite;
using System.Collections;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaRix {
    public interface IAsyncDb : IDisposable {
        Task<SQLiteAsyncConnection> DbTask { get; set; }
        Task<SQLiteAsyncConnection> TryGetDb();
        Task<IEnumerable<T>> Query<T>(string query, params object[] args) where T : new();
        Task<int> Execute(string template, params object[] args);
        /// <summary>
        /// conn defaults to null, so callers may omit it or pass an open connection of their own.
        /// </summary>
        Task<int> InsertOrReplace(object item, SQLiteAsyncConnection conn = null);
        Task<int> InsertOrReplaceAll(IEnumerable<object> items, SQLiteAsyncConnection conn = null);
        Task<int> InsertAll(IEnumerable items);
        Task<IEnumerable<T>> GetTable<T>() where T : new ();
        Task<int> CountTable<T>() where T : new ();
        Task<bool> Delete<T>(IEnumerable<string> ids, SQLiteAsyncConnection conn = null);
        string GetTableName<T>();
        /// <summary>
        /// Takes the same template-and-params pair as Execute; the two helpers below take the same
        /// args array.
        /// </summary>
        string BuildSQLStatement(string template, params object[] args);
        IEnumerable<string> RetrieveArgumentString(object[] args);
        IEnumerable<object> FlattenArguments(object[] args);
    }
}
