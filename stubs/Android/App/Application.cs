// Stands in for Android.App.Application of the Xamarin.Android bindings: the process's application
// object (the launcher creates it), its static Context, and the activity lifecycle callbacks that
// every activity reports to.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        static Application current;

        readonly List<IActivityLifecycleCallbacks> lifecycleCallbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
            // Each constructed Application replaces the static one behind Context, so the last one
            // created wins; Android creates just one per process.
            current = this;
        }

        public static global::Android.Content.Context Context =>
            current ?? throw new InvalidOperationException("No Android.App.Application has been created.");

        public virtual void OnCreate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (lifecycleCallbacks)
            {
                lifecycleCallbacks.Add(callback);
            }
        }

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] callbacks;
            lock (lifecycleCallbacks)
            {
                callbacks = lifecycleCallbacks.ToArray();
            }
            foreach (var callback in callbacks)
            {
                call(callback);
            }
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);

            void OnActivityDestroyed(Activity activity);

            void OnActivityPaused(Activity activity);

            void OnActivityResumed(Activity activity);

            void OnActivitySaveInstanceState(Activity activity, Bundle outState);

            void OnActivityStarted(Activity activity);

            void OnActivityStopped(Activity activity);
        }
    }
}
