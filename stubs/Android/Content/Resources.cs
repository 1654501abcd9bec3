// Stands in for Android.Content.Res.Resources and Android.Util.DisplayMetrics of the
// Xamarin.Android bindings: a screen of density 1 whose system status bar is 24 dp high, the only
// resource the app looks up.
using System;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        const int StatusBarHeightId = 0x01050010;
        const int StatusBarHeightDp = 24;

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { Density = 1f };

        /// <summary>
        /// 0 means no such resource.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (name == "status_bar_height" && defType == "dimen" && defPackage == "android")
            {
                return StatusBarHeightId;
            }
            return 0;
        }

        public int GetDimensionPixelSize(int id)
        {
            if (id != StatusBarHeightId)
            {
                throw new NotFoundException($"Resource ID #0x{id:x}");
            }
            return (int)Math.Round(StatusBarHeightDp * DisplayMetrics.Density);
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
    }
}
