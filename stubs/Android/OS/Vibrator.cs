// Stands in for Android.OS.Vibrator of the Xamarin.Android bindings: a vibration is printed as one
// stdout line "vibrate {...}".
using Android.Content;

namespace Android.OS
{
    public class Vibrator : Java.Lang.Object
    {
        public static Vibrator FromContext(Context context)
        {
            return (Vibrator)context.GetSystemService(Context.VibratorService);
        }

        public void Vibrate(long milliseconds)
        {
            HostOutput.Line("vibrate", new { milliseconds });
        }

        /// <summary>
        /// pattern: off/on durations in ms, starting with off; repeat: index to repeat from, -1 for
        /// once.
        /// </summary>
        public void Vibrate(long[] pattern, int repeat)
        {
            HostOutput.Line("vibrate", new { pattern, repeat });
        }
    }
}
