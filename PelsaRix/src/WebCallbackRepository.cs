using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleInjector;

namespace PelsaRix
{
    /// <summary>
    /// The C# side of the web page's calls. Every [WebCallback] method or property and every
    /// [WebEvent] method of a [HasWebCallbacks] class, inherited ones included, is reachable under
    /// "Class.Member", where Class is the concrete class's own name (BatteryRepository.FindAll).
    ///
    /// The page sends a payload that is a JSON array of the arguments, in parameter order, e.g.
    /// "[\"battery-1\",{\"api_host\":\"http://127.0.0.1:5080/\"}]". Each argument is converted to
    /// its parameter's type with JsonSerializer, whose names are snake_case (ApiHost is
    /// "api_host"); missing trailing arguments take the parameter's default value (null, 0 or
    /// false when it declares none); extra arguments are ignored. The instance comes from the
    /// container at each call.
    ///
    /// A callback answers with a string array holding exactly one element: the JSON text of the
    /// result (after awaiting a Task), "null" for void, Task or a null result. PelsaRixWebView
    /// passes that array on as the third argument of xamarinCallbacks.returnValues, so the page
    /// reads JSON.parse(results[0]). An exception is thrown to the caller unwrapped, with its own
    /// type and message.
    ///
    /// An event method returns (a Task of) an IObservable; SubscribeEvent subscribes to it under
    /// the page's callback id and sends each item to onNext as its JSON text, an error to onError
    /// as the JSON text of {"message":...,"type":...}, and the end to onCompleted.
    /// UnsubscribeEvent(callbackId) disposes the subscription.
    ///
    /// "WebCallbackRepository.Log" prints the page's log line (its arguments joined by spaces)
    /// through ILogPrinter.
    /// </summary>
    public class WebCallbackRepository
    {
        const string LogCallbackName = "WebCallbackRepository.Log";

        readonly Container container;
        readonly ConcurrentDictionary<string, Func<string, Task<string[]>>> callbacks = new ConcurrentDictionary<string, Func<string, Task<string[]>>>();
        readonly ConcurrentDictionary<string, WebEvent> events = new ConcurrentDictionary<string, WebEvent>();
        readonly ConcurrentDictionary<string, IDisposable> subscriptions = new ConcurrentDictionary<string, IDisposable>();

        class WebEvent
        {
            public Type Owner;
            public MethodInfo Method;
        }

        /// <summary>
        /// snake_case names, as the rest of the app sends to the page and the server.
        /// </summary>
        public JsonSerializer JsonSerializer { get; }

        /// <summary>
        /// The concrete classes of the app's assembly marked [HasWebCallbacks].
        /// </summary>
        public IEnumerable<Type> HasWebCallbackTypes { get; }

        /// <summary>
        /// Takes nothing from the container here: it is built while the container is still being
        /// configured.
        /// </summary>
        public WebCallbackRepository(Container container)
        {
            this.container = container;
            JsonSerializer = new JsonSerializer
            {
                ContractResolver = new UnderscoreContractResolver()
            };
            HasWebCallbackTypes = typeof(WebCallbackRepository).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                            && t.IsDefined(typeof(HasWebCallbacksAttribute), false))
                .ToList();
            callbacks[LogCallbackName] = Log;
        }

        /// <summary>
        /// Maps every [WebCallback] and [WebEvent] member of HasWebCallbackTypes. A member hidden
        /// with "new" is mapped from the class that declares it last.
        /// </summary>
        public void Autodiscover()
        {
            foreach (var type in HasWebCallbackTypes)
            {
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .OrderByDescending(m => InheritanceDepth(m.DeclaringType));
                foreach (var method in methods)
                {
                    var name = $"{type.Name}.{method.Name}";
                    if (Attribute.IsDefined(method, typeof(WebCallbackAttribute), true) && !callbacks.ContainsKey(name))
                    {
                        callbacks[name] = MethodCallback(type, method);
                    }
                    else if (Attribute.IsDefined(method, typeof(WebEventAttribute), true) && !events.ContainsKey(name))
                    {
                        events[name] = new WebEvent { Owner = type, Method = method };
                    }
                }

                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .OrderByDescending(p => InheritanceDepth(p.DeclaringType));
                foreach (var property in properties)
                {
                    var name = $"{type.Name}.{property.Name}";
                    if (Attribute.IsDefined(property, typeof(WebCallbackAttribute), true) && !callbacks.ContainsKey(name))
                    {
                        callbacks[name] = PropertyCallback(type, property);
                    }
                }
            }
        }

        public bool ContainsCallback(string name) => name != null && callbacks.ContainsKey(name);

        public Func<string, Task<string[]>> FindCallback(string name) => callbacks[name];

        public bool ContainsEvent(string name) => name != null && events.ContainsKey(name);

        /// <summary>
        /// Completes once the subscription is in place. A subscription already held under the same
        /// callback id is disposed first. The subscription is held from the start, so an
        /// unsubscribe that arrives while the event method still runs ends it too. The
        /// subscription is let go when the stream ends.
        /// </summary>
        public async Task SubscribeEvent(string name, string payload, string callbackId,
            Action<string> onNext, Action onCompleted, Action<string> onError)
        {
            var webEvent = events[name];
            UnsubscribeEvent(callbackId);
            Subscription subscription = null;
            subscription = new Subscription(() => subscriptions.TryRemove(new KeyValuePair<string, IDisposable>(callbackId, subscription)));
            subscriptions[callbackId] = subscription;
            try
            {
                var result = await Invoke(webEvent.Owner, webEvent.Method, payload);
                if (result == null)
                {
                    throw new InvalidOperationException($"{name} returned no stream.");
                }

                var itemType = ObservedType(webEvent.Method.ReturnType) ?? ObservedType(result.GetType());
                if (itemType == null)
                {
                    throw new InvalidOperationException($"{name} returned {result.GetType().Name}, not a stream.");
                }
                var subscribe = typeof(WebCallbackRepository)
                    .GetMethod(nameof(SubscribeTyped), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(itemType);

                InvokeUnwrapped(subscribe, this, new object[] { result, subscription, onNext, onCompleted, onError });
            }
            catch
            {
                subscription.Release();
                throw;
            }
        }

        public void UnsubscribeEvent(string callbackId)
        {
            if (callbackId != null && subscriptions.TryRemove(callbackId, out var subscription))
            {
                subscription.Dispose();
            }
        }

        void SubscribeTyped<T>(IObservable<T> source, Subscription subscription,
            Action<string> onNext, Action onCompleted, Action<string> onError)
        {
            subscription.Inner = source.Subscribe(
                item => onNext(ToJson(item)),
                error =>
                {
                    subscription.Release();
                    onError(ToJson(new { message = error.Message, type = error.GetType().Name }));
                },
                () =>
                {
                    subscription.Release();
                    onCompleted();
                });
        }

        /// <summary>
        /// Holds a subscription that may end, or be disposed, while Subscribe is still running.
        /// </summary>
        class Subscription : IDisposable
        {
            readonly Action release;
            readonly object gate = new object();
            IDisposable inner;
            bool disposed;

            public Subscription(Action release)
            {
                this.release = release;
            }

            public IDisposable Inner
            {
                set
                {
                    bool alreadyDisposed;
                    lock (gate)
                    {
                        alreadyDisposed = disposed;
                        if (!disposed)
                        {
                            inner = value;
                        }
                    }
                    if (alreadyDisposed)
                    {
                        value.Dispose();
                    }
                }
            }

            public void Release()
            {
                release();
            }

            public void Dispose()
            {
                IDisposable toDispose;
                lock (gate)
                {
                    disposed = true;
                    toDispose = inner;
                    inner = null;
                }
                toDispose?.Dispose();
            }
        }

        Func<string, Task<string[]>> MethodCallback(Type owner, MethodInfo method)
        {
            return async payload =>
            {
                var result = await Invoke(owner, method, payload);
                return new[] { ToJson(result) };
            };
        }

        Func<string, Task<string[]>> PropertyCallback(Type owner, PropertyInfo property)
        {
            return payload =>
            {
                var instance = container.GetInstance(owner);
                var value = InvokeUnwrapped(property.GetMethod, instance, null);
                return Task.FromResult(new[] { ToJson(value) });
            };
        }

        /// <summary>
        /// Calls the method on the container's instance and returns its result, awaited when it is
        /// a Task (null for a plain Task).
        /// </summary>
        async Task<object> Invoke(Type owner, MethodInfo method, string payload)
        {
            var arguments = ConvertArguments(method.GetParameters(), payload);
            var instance = container.GetInstance(owner);

            var returned = InvokeUnwrapped(method, instance, arguments);
            if (returned is Task task)
            {
                await task;
                var returnType = method.ReturnType;
                if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    return returnType.GetProperty(nameof(Task<object>.Result)).GetValue(task);
                }
                return null;
            }
            return returned;
        }

        /// <summary>
        /// Invokes the method and throws an exception it throws as itself, not wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object InvokeUnwrapped(MethodInfo method, object instance, object[] arguments)
        {
            try
            {
                return method.Invoke(instance, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        object[] ConvertArguments(ParameterInfo[] parameters, string payload)
        {
            var values = string.IsNullOrWhiteSpace(payload) ? new JArray() : JArray.Parse(payload);
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                if (i < values.Count)
                {
                    arguments[i] = values[i].ToObject(parameterType, JsonSerializer);
                }
                else if (parameters[i].HasDefaultValue)
                {
                    arguments[i] = parameters[i].DefaultValue;
                }
                else
                {
                    arguments[i] = parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null;
                }
            }
            return arguments;
        }

        string ToJson(object value)
        {
            using (var writer = new StringWriter())
            {
                JsonSerializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        Task<string[]> Log(string payload)
        {
            var values = string.IsNullOrWhiteSpace(payload) ? new JArray() : JArray.Parse(payload);
            var line = string.Join(" ", values.Select(v => v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None)));

            container.GetInstance<ILogPrinter>().Print("WEB: " + line);
            return Task.FromResult(new[] { "null" });
        }

        /// <summary>
        /// The item type of an IObservable type, of the IObservable a Task type yields, or of the
        /// IObservable a class implements; null for anything else.
        /// </summary>
        static Type ObservedType(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                type = type.GetGenericArguments()[0];
            }
            var observable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IObservable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IObservable<>));
            return observable?.GetGenericArguments()[0];
        }

        static int InheritanceDepth(Type type)
        {
            var depth = 0;
            for (var t = type; t != null; t = t.BaseType)
            {
                depth++;
            }
            return depth;
        }
    }
}
