/*
 * Each Handle call has a matching observable: suspend and resume emit Unit, and back-button
 * presses carry the fromActivity string.
 */
using System;
using Xamarin.Forms;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using PelsaRix;
using System.Reactive;

namespace PelsaRix {
    public interface IBackgroundManagerEventSource {
        void HandleAppSuspended();
        void HandleAppStartedOrResumed();
        void HandleBackButtonPressed(string fromActivity);
        IObservable<Unit> AppSuspended { get; }
        IObservable<Unit> AppResumed { get; }
        IObservable<string> BackButtonPressed { get; }
    }
}
