/*
 * Declares string-keyed record operations that subclasses route to concrete repositories, and adds
 * generic wrappers on top that turn the type argument into that key through typeof(T).Name. For T
 * of Battery the key is "Battery", so the switch labels in subclasses must equal the model class
 * names. Lookup instead uses reflection to fetch a repository property named after the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelsaRix
{
    public abstract class ModelRepositories
    {
        public abstract Task<IEnumerable<IRecordType>> FindAllById(string type, IEnumerable<string> ids);
        public abstract Task<int> DeleteAllById(string type, IEnumerable<string> ids);
        public abstract Task<IRecordType> FindById(string type, string id);

        public abstract Task<bool> Insert(string type, JObject o);
        public abstract Task<bool> Insert(string type, object obj);
        public abstract Task DeleteById(string type, string id);

        public virtual Task<IEnumerable<T>> FindAllById<T>(IEnumerable<string> ids)
        {
            // Name omits the namespace, so two model classes with the same short name would share
            // one key.
            string type = typeof(T).Name;

            try
            {
                return FindAllById(type, ids).ContinueWith<IEnumerable<T>>((r) =>
                {
                    return r.Result.Cast<T>();
                });
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to cast from IRecordType to {0}. Error: {1}", typeof(T).Name, e.Message);
                return null;
            }
        }

        public virtual Task<T> FindById<T>(string id)
        {
            string type = typeof(T).Name;

            try
            {
                return FindById(type, id).ContinueWith<T>((r) =>
                {
                    return (T)r.Result;
                });
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to cast from IRecordType to {0}. Error: {1}", typeof(T).Name, e.Message);
                return null;
            }
        }

        public virtual Task<bool> Insert<T>(JObject o)
        {
            string type = typeof(T).Name;
            return Insert(type, o);
        }

        /// <summary>
        /// The key comes from the static type argument, not from the runtime type of obj.
        /// </summary>
        public virtual Task<bool> Insert<T>(T obj)
        {
            string type = typeof(T).Name;
            return Insert(type, obj);
        }

        public virtual Task DeleteById<T>(string id)
        {
            string type = typeof(T).Name;
            return DeleteById(type, id);
        }

        public virtual OrgModelRepository<T> Lookup<T>() where T : IRecordType, new()
        {
            // For T = Battery the name is "BatteryRepository", which matches the property of that
            // name on OrgModelRepositories.
            string repoName = typeof(T).Name + "Repository";
            PropertyInfo info = GetType().GetProperties().FirstOrDefault(p => p.Name == repoName);

            // When no property matches, the warning is printed and null is returned.
            if (info == null)
            {
                Console.WriteLine("WARNING: Could not find {0}", repoName);
            }

            // The value goes through dynamic, so its conversion to OrgModelRepository<T> is
            // checked at run time rather than at compile time.
            dynamic repository = info?.GetValue(this);
            return repository;
        }
    }
}
