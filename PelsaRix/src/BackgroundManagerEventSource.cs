/*
 * Turns Android activity lifecycle callbacks into Rx streams for app resume and suspend, plus a
 * back-button stream that callers feed. The constructor registers a CallbackHandler on the
 * Application. When an activity whose local class name contains "MainActivity" starts or stops,
 * the handler calls back into its owner, which pushes Unit onto the matching subject. Subscribers
 * only ever get read-only views, and because these are plain subjects, events raised before a
 * subscription are not replayed to it.
 */
using Android.App;
using Android.OS;

using System;
using Java.Lang;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;

namespace PelsaRix
{
	public class BackgroundManagerEventSource : IBackgroundManagerEventSource
	{
        /// <summary>
        /// Only started and stopped are acted on; the other callbacks are required by the interface
        /// and left empty.
        /// </summary>
        public class CallbackHandler : Java.Lang.Object, Application.IActivityLifecycleCallbacks
        {
            private BackgroundManagerEventSource eventSource;

            public CallbackHandler(BackgroundManagerEventSource eventSource)
            {
                this.eventSource = eventSource;
            }

            public void OnActivityCreated(Android.App.Activity activity, Bundle savedInstanceState)
            {
            }

            public void OnActivityDestroyed(Android.App.Activity activity)
            {
            }

            public void OnActivityPaused(Android.App.Activity activity)
            {
            }

            public void OnActivityResumed(Android.App.Activity activity)
            {
            }

            public void OnActivitySaveInstanceState(Android.App.Activity activity, Bundle outState)
            {
            }

            public void OnActivityStarted(Android.App.Activity activity)
            {
                System.Console.WriteLine("Activity Started: " + activity.LocalClassName);
                // This is a substring match, so any activity whose local class name contains
                // MainActivity counts, and starting any other activity raises nothing.
                if (activity.LocalClassName.Contains("MainActivity"))
                {
                    eventSource.HandleAppStartedOrResumed();
                }
            }

            public void OnActivityStopped(Android.App.Activity activity)
            {
                System.Console.WriteLine("Activity Stopped: " + activity.LocalClassName);
                if (activity.LocalClassName.Contains("MainActivity"))
                {
                    eventSource.HandleAppSuspended();
                }
            }
        }
        				
        private Subject<Unit> appSuspendedSubject;
        private Subject<Unit> appResumedSubject;

        private Subject<string> backButtonPressedSubject;
        private CallbackHandler callbackHandler;

        public BackgroundManagerEventSource(Application application)
		{
			this.appSuspendedSubject = new Subject<Unit>();
			this.appResumedSubject = new Subject<Unit>();
            this.backButtonPressedSubject = new Subject<string>();
			this.callbackHandler = new CallbackHandler(this);

			// Each instance constructed adds another handler to the Application, and nothing here
			// unregisters it.
			application.RegisterActivityLifecycleCallbacks(callbackHandler);
		}

        public IObservable<Unit> AppResumed
        {
            // AsObservable hides the Subject, so subscribers cannot push events themselves.
            get { return appResumedSubject.AsObservable(); }
        }

        public IObservable<Unit> AppSuspended
        {
            get { return appSuspendedSubject.AsObservable(); }
        }

        public IObservable<string> BackButtonPressed
        {
            get { return backButtonPressedSubject.AsObservable(); }
        }

        public void HandleAppStartedOrResumed()
        {
            this.appResumedSubject.OnNext(Unit.Default);
        } 

        public void HandleAppSuspended()
        {
            this.appSuspendedSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// fromPage goes to BackButtonPressed subscribers unchanged; nothing in this class calls
        /// this method.
        /// </summary>
        public void HandleBackButtonPressed(string fromPage)
        {
            this.backButtonPressedSubject.OnNext(fromPage);
        }
    }
}
