/*
 * Tracks whether the app is in the foreground or background from the event source's suspend and
 * resume events, and republishes those events as several observables. The current status lives in
 * a BehaviorSubject of strings that starts at "BACKGROUND" and changes only on suspend or resume.
 * The "AlreadyIn" and AppInTheBackground observables are built on that subject, so a new
 * subscriber gets the current status at once. Each status value is also copied into the shared app
 * state through the AppStateHolder.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class BackgroundManager
    {
        private readonly AppStateHolder appStateHolder;
        /// <summary>
        /// Holds only "BACKGROUND" or "FOREGROUND", and the string comparisons below must match
        /// these literals exactly.
        /// </summary>
        BehaviorSubject<string> currentGroundStatusSubject;

        public IObservable<Unit> AppStarted { get; }
        public IObservable<Unit> AppDidEnterBackground { get; }                    

        public IObservable<Unit> AppAlreadyInOrDidEnterBackground { get; }
        public IObservable<Unit> AppAlreadyInOrDidEnterForeground { get; }

        public IObservable<Unit> AppDidEnterForeground { get; }
        public IObservable<String> BackButtonPressed { get; }

        public IObservable<Boolean> AppInTheBackground { get; }
        public Boolean AppIsInTheForeground 
        { 
            get { return currentGroundStatusSubject.Value == "FOREGROUND"; }
        }

        public BackgroundManager(IBackgroundManagerEventSource eventSource,AppStateHolder appStateHolder)
        {
            this.appStateHolder = appStateHolder;
            currentGroundStatusSubject = new BehaviorSubject<string>("BACKGROUND");

            eventSource.AppSuspended.Subscribe(_ => currentGroundStatusSubject.OnNext("BACKGROUND"));
            eventSource.AppResumed.Subscribe(_ => currentGroundStatusSubject.OnNext("FOREGROUND"));

            BackButtonPressed = eventSource.BackButtonPressed;
            AppDidEnterBackground = eventSource.AppSuspended;
            AppDidEnterForeground = eventSource.AppResumed;
            // Because the subject replays its latest value, subscribing while already backgrounded
            // yields one Unit at once, then one more per later suspend.
            AppAlreadyInOrDidEnterBackground = currentGroundStatusSubject.Where(g => g == "BACKGROUND").Select(_=>Unit.Default);
            AppAlreadyInOrDidEnterForeground = currentGroundStatusSubject.Where(g => g == "FOREGROUND").Select(_=>Unit.Default);
            AppInTheBackground = currentGroundStatusSubject.Select(g => g == "BACKGROUND");

            //the UI might not be listening to AppResumed in time to catch the app started observable,
            //so we incorporate that event here.
            AppStarted = eventSource.AppResumed.Take(1).Concat(Observable.Never<Unit>());

            // Runs for the initial "BACKGROUND" value too, so app state starts marked as
            // backgrounded; Subscribe does not await the async lambda, and Unwrap flattens the
            // nested task UpdateState returns.
            currentGroundStatusSubject.Subscribe(async status =>
            {
                await appStateHolder.UpdateState(state =>
                {
                    state.AppIsInBackground = status == "BACKGROUND";
                    return state;
                }).Unwrap();
            });
        }
    }
}
