/*
 * Implements IAsyncDb over a sqlite-net async connection that DbTask supplies. Query, Execute and
 * Delete expand a format template: an argument that is a sequence of reference-type items becomes
 * a parenthesized list of ? markers, any other argument a single ?, and FlattenArguments yields
 * the values in the same order. When the connection task yields null, reads return empty lists and
 * writes return 0 or false without touching the database. Insert and Delete methods can take an
 * explicit connection; otherwise they use DbTask.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Collections;

namespace PelsaRix 
{
	public class OrgAsyncDb : IAsyncDb
	{
    /// <summary>
    /// Every call awaits this same task and so shares whatever connection it produced.
    /// </summary>
    public Task<SQLiteAsyncConnection> DbTask { get; set; }

    /// <summary>
    /// Does nothing; no connection is closed here.
    /// </summary>
    public void Dispose() {
    }

    public Task<SQLiteAsyncConnection> TryGetDb()
    {
      return DbTask;
    }

    public async Task<IEnumerable<T>> Query<T>(string query, params Object[] args) where T : new()
    {
      IEnumerable<string> argString = RetrieveArgumentString(args);
      IEnumerable<object> queryArgs = FlattenArguments(args);
      var db = await TryGetDb();
      if (db == null) {
        return new List<T>();
      }
      // Example: "... IN {0} AND MaintenanceType = {1}" with a string array {"a","b"} and "x"
      // becomes "... IN (?,?) AND MaintenanceType = ?" with parameters a, b, x.
      string formattedQuery = string.Format(query, argString.ToArray());
      return await db.QueryAsync<T>(formattedQuery, queryArgs.ToArray());
    }

    public async Task<int> Execute(string template, params Object[] args)
    {
      string command = BuildSQLStatement(template, args);
      IEnumerable<object> queryArgs = FlattenArguments(args);
      var db = await TryGetDb();
      if (db == null) {
        return 0;
      }
      return await db.ExecuteAsync(command, queryArgs.ToArray());
    }

    public async Task<int> InsertOrReplace(Object item, SQLiteAsyncConnection conn = null)
    {
      SQLiteAsyncConnection db;
      if (conn == null) {
      db = await TryGetDb();
      } else {
        db = conn;
      }
      if (db == null) {
        return 0;
      }
			return await db.InsertOrReplaceAsync(item);
    }

    public async Task<int> InsertOrReplaceAll(IEnumerable<Object> items, SQLiteAsyncConnection conn = null)
    {
      SQLiteAsyncConnection db;
      if (conn == null) {
      db = await TryGetDb();
      } else {
        db = conn;
      }
      if (db == null) {
        return 0;
      }
      // All inserts run on the synchronous connection inside one transaction, so a failure partway
      // rolls back the earlier ones.
      await db.RunInTransactionAsync((SQLiteConnection syncConn) =>
      {
        foreach (var item in items) {
          syncConn.InsertOrReplace(item);
        }
      });
      // Returns the number of items given rather than a count reported by SQLite, enumerating
      // items a second time.
      return items.Count();
    }

    // Can be used to insert all items at once
    public async Task<int> InsertAll(IEnumerable items)
    {
      var db = await TryGetDb();
      if (db == null) {
        return 0;
      }
			return await db.InsertAllAsync(items);
    }

    // Can be used to retreive items from the table
    public async Task<IEnumerable<T>> GetTable<T>() where T : new() 
    {
      var db = await TryGetDb();
      if (db == null) {
        return new List<T>();
      }
			return await db.Table<T>().ToListAsync();
    }

    // Used to return the count of the items from the table instead of returning the items.
    public async Task<int> CountTable<T>() where T : new()
    {
      var db = await TryGetDb();
      if (db == null) {
        return 0;
      }
			return await db.Table<T>().CountAsync();
    }

    // Used to delete the rows with the given ids
    public async Task<bool> Delete<T> (IEnumerable<string> ids, SQLiteAsyncConnection conn = null)
    {
      SQLiteAsyncConnection db;
      // Empty ids return false before any connection is awaited, which also avoids an empty IN ()
      // list.
      if (ids.Any() == false) {
        return false;
      }

      if (conn == null) {
      db = await TryGetDb();
      } else {
        db = conn;
      }
      if (db == null) {
        return false;
      }
      string tableName = GetTableName<T>();
      // Keeps {0} as a placeholder so BuildSQLStatement expands it to one "?" per id.
      string deleteQuery = string.Format("DELETE FROM {0} WHERE Id IN {1}", tableName, "{0}");
      // ids.ToArray() is a string array passed straight as the params array, so with ids a and b
      // the statement becomes DELETE FROM table WHERE Id IN (?,?) with parameters a, b.
      var count = await db.ExecuteAsync(BuildSQLStatement(deleteQuery, ids.ToArray()), FlattenArguments(ids.ToArray()).ToArray());
      return count > 0;
    }

    public string GetTableName<T>()
    {
      // Searches inherited attributes too; a type with no TableAttribute throws.
      var tableAttributes = typeof(T).GetCustomAttributes(typeof(TableAttribute), true);
      if (tableAttributes.Any()) {
        return (tableAttributes.First() as TableAttribute).Name;
      }
      throw new Exception("Couldn't find a table attribute");
    }

    public string BuildSQLStatement(string template, params object[] args)
    {
      IEnumerable<string> argString = RetrieveArgumentString(args);
      return string.Format(template, argString.ToArray());
    }

    public IEnumerable<string> RetrieveArgumentString(object[] args)
    {
      // When args is an array of a narrower element type, such as a string array handed directly
      // to params object[], the whole array is one list and yields a single "(?,?,...)" for slot
      // {0}; otherwise each element gets its own slot.
      return args.GetType() == typeof(object[]) ? args.Select((object arg) => 
      {
        var argType = arg?.GetType();
        // Only sequences of reference types pass: a string array or List<string> does, an int
        // array does not, and a string or null stays a single ?.
        var isIEnumerable = typeof(IEnumerable<object>).IsAssignableFrom(argType);
        if (isIEnumerable) {
          var enumerableArgs = (IEnumerable<object>)arg;
          var argString = string.Join(",", enumerableArgs.Select((a) => "?"));
          string enumerableString = $"({argString})";
          return enumerableString;
        } else {
          return "?";
        }
      })
      : new string [] {$"({string.Join(",", args.Select((x) => "?"))})"};
    }

    public IEnumerable<Object> FlattenArguments(object[] args)
    {
      // Must yield values in the same order and count as the markers from RetrieveArgumentString,
      // or parameters would bind to the wrong slots.
      var queryArgs = args.GetType() == typeof(object[])? args.SelectMany((object arg) => 
      {
        var argType = arg?.GetType();
        var isIEnumerable = typeof(IEnumerable<object>).IsAssignableFrom(argType);
        if (isIEnumerable) {
          IEnumerable<object> enumerableArgs = (IEnumerable<object>)arg;
          return enumerableArgs;
        } else if (argType == typeof(long)) {
          return new object[] {(long)arg};
        } else if (argType == typeof(int)) {
          return new object[] {(int)arg};
        } else {
          // Every other value is cast to string; a null argument becomes a null parameter.
          return new string[] {(string)arg};
        }
      }) : 
      args.Select((x) => x);
      return queryArgs;
    }
  }
}
