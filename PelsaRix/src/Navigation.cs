using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace PelsaRix
{
    public class Navigation : INavigation
    {
        readonly Context context;
        readonly BackgroundManager backgroundManager;

        public Navigation(Context context, BackgroundManager backgroundManager)
        {
            this.context = context;
            this.backgroundManager = backgroundManager;
        }

        /// <summary>
        /// The names of the pages shown when back was pressed (MainActivity.OnBackPressed).
        /// </summary>
        public IObservable<string> OnBackButtonPressed => backgroundManager.BackButtonPressed;

        /// <summary>
        /// Finishes the activity. Only an activity can be closed, so with any other context (the
        /// background notification service) this reports false.
        /// </summary>
        public Task<bool> CloseApp()
        {
            if (!(context is Activity activity))
            {
                return Task.FromResult(false);
            }
            activity.Finish();
            return Task.FromResult(true);
        }
    }
}
