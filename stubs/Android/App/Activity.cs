// Stands in for Android.App.Activity, ActivityAttribute and Instrumentation of the Xamarin.Android
// bindings. The launcher drives an activity through its lifecycle with Instrumentation (as Android
// does), on the main Looper; each step reports to the Application's lifecycle callbacks.
using System;
using System.Reflection;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        Application application;
        bool finishing;

        internal bool IsStarted { get; private set; }

        internal bool IsResumed { get; private set; }

        internal bool IsDestroyed { get; private set; }

        public Application Application => application ?? (Application)global::Android.App.Application.Context;

        /// <summary>
        /// The Java class name without the package, as Android gives it: the Name of the
        /// [Activity] attribute if set, else the .NET type name.
        /// </summary>
        public string LocalClassName
        {
            get
            {
                var name = GetType().GetCustomAttribute<ActivityAttribute>()?.Name ?? GetType().FullName;
                var prefix = PackageName + ".";
                return name.StartsWith(prefix, StringComparison.Ordinal) ? name.Substring(prefix.Length) : name;
            }
        }

        public bool IsFinishing => finishing;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        }

        protected virtual void OnStart()
        {
            Application.Dispatch(c => c.OnActivityStarted(this));
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
            Application.Dispatch(c => c.OnActivityResumed(this));
        }

        protected virtual void OnPause()
        {
            Application.Dispatch(c => c.OnActivityPaused(this));
        }

        protected virtual void OnStop()
        {
            Application.Dispatch(c => c.OnActivityStopped(this));
        }

        protected virtual void OnDestroy()
        {
            Application.Dispatch(c => c.OnActivityDestroyed(this));
        }

        /// <summary>
        /// Without an override, the back key closes the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        /// <summary>
        /// Closes the activity: it is paused, stopped and destroyed on the main Looper.
        /// </summary>
        public virtual void Finish()
        {
            if (finishing)
            {
                return;
            }
            finishing = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                if (IsResumed)
                {
                    PerformPause();
                }
                if (IsStarted)
                {
                    PerformStop();
                }
                if (!IsDestroyed)
                {
                    PerformDestroy();
                }
            });
        }

        /// <summary>
        /// There is no other app to open here: the request is printed as a "start-activity" line.
        /// </summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            HostOutput.Line("start-activity", new
            {
                action = intent.Action,
                component = intent.Component?.ClassName,
                requestCode,
            });
        }

        internal void Attach(Application application)
        {
            this.application = application;
        }

        internal void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        internal void PerformStart()
        {
            IsStarted = true;
            OnStart();
        }

        internal void PerformRestart()
        {
            OnRestart();
        }

        internal void PerformResume()
        {
            IsResumed = true;
            OnResume();
        }

        internal void PerformPause()
        {
            IsResumed = false;
            OnPause();
        }

        internal void PerformStop()
        {
            IsStarted = false;
            OnStop();
        }

        internal void PerformDestroy()
        {
            IsDestroyed = true;
            OnDestroy();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    /// <summary>
    /// Creates activities and calls their lifecycle methods, as the system does. Call it on the main
    /// Looper's thread.
    /// </summary>
    public class Instrumentation : Java.Lang.Object
    {
        public void CallApplicationOnCreate(Application app)
        {
            app.OnCreate();
        }

        public Activity NewActivity(Type activityType, Application application)
        {
            var activity = (Activity)Activator.CreateInstance(activityType);
            activity.Attach(application);
            return activity;
        }

        public void CallActivityOnCreate(Activity activity, Bundle icicle)
        {
            activity.PerformCreate(icicle);
        }

        public void CallActivityOnStart(Activity activity)
        {
            activity.PerformStart();
        }

        public void CallActivityOnRestart(Activity activity)
        {
            activity.PerformRestart();
        }

        public void CallActivityOnResume(Activity activity)
        {
            activity.PerformResume();
        }

        public void CallActivityOnPause(Activity activity)
        {
            activity.PerformPause();
        }

        public void CallActivityOnStop(Activity activity)
        {
            activity.PerformStop();
        }
    }
}
