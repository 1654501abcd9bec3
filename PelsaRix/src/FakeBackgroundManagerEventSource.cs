/*
 * Implements the background event source with plain Subjects that emit only when a Handle method
 * is called, so resume, suspend and back-button events can be raised by hand. The properties hand
 * out AsObservable views, so subscribers cannot push values into the subjects themselves.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PelsaRix
{
    public class FakeBackgroundManagerEventSource:IBackgroundManagerEventSource
    {
        Subject<Unit> appSuspendedSubject;
        Subject<Unit> appResumedSubject;
        Subject<string> backButtonPressedSubject;

        public FakeBackgroundManagerEventSource()
        {
            appSuspendedSubject = new Subject<Unit>();
            appResumedSubject = new Subject<Unit>();
            backButtonPressedSubject = new Subject<String>();
        }

        public IObservable<Unit> AppResumed { get { return appResumedSubject.AsObservable(); } }

        public IObservable<Unit> AppSuspended { get { return appSuspendedSubject.AsObservable(); } }

        public IObservable<String> BackButtonPressed { get { return backButtonPressedSubject.AsObservable(); } }

        /// <summary>
        /// A single resume stream serves both start and resume; BackgroundManager treats its first
        /// event as app start.
        /// </summary>
        public void HandleAppStartedOrResumed()
        {
            appResumedSubject.OnNext(Unit.Default);   
        }

        public void HandleAppSuspended()
        {
            appSuspendedSubject.OnNext(Unit.Default);   
        }

        public void HandleBackButtonPressed(string fromActivity)
        {
            backButtonPressedSubject.OnNext(fromActivity);
        }
    }
}
