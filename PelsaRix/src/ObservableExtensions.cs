using System;
using System.Reactive;
using System.Reactive.Linq;

namespace PelsaRix
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Keeps only the fact that something arrived.
        /// </summary>
        public static IObservable<Unit> ToUnit<T>(this IObservable<T> source)
        {
            return source.Select(_ => Unit.Default);
        }

        public static IObservable<bool> WhereTrue(this IObservable<bool> source)
        {
            return source.Where(value => value);
        }

        public static IObservable<T> WhereNotNull<T>(this IObservable<T> source) where T : class
        {
            return source.Where(value => value != null);
        }

        /// <summary>
        /// Writes every item, error and completion to the console under the label and passes the
        /// sequence on unchanged.
        /// </summary>
        public static IObservable<T> Debug<T>(this IObservable<T> source, string label)
        {
            return source.Do(
                item => Console.WriteLine($"[{label}] OnNext: {item}"),
                error => Console.WriteLine($"[{label}] OnError: {error}"),
                () => Console.WriteLine($"[{label}] OnCompleted"));
        }
    }
}
