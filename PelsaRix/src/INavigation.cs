/*
 * Streams back-button presses as strings; CloseApp is async and returns a bool.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Reactive.Linq;

namespace PelsaRix {
    public interface INavigation {
        IObservable<string> OnBackButtonPressed { get; }
        Task<bool> CloseApp();
    }
}
