using System;
using Android.Content;

namespace PelsaRix
{
    public class ScreenMetrics : IScreenMetrics
    {
        readonly Context context;

        public ScreenMetrics(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// The system status bar's height in dp, the unit Xamarin.Forms lays out in; 0 if the
        /// system has no such resource.
        /// </summary>
        public int StatusBarHeight()
        {
            var resources = context.Resources;
            var id = resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (id == 0)
            {
                return 0;
            }
            return (int)Math.Round(resources.GetDimensionPixelSize(id) / resources.DisplayMetrics.Density);
        }
    }
}
