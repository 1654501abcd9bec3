/*
 * Vibrates the device for affirm and reject feedback, and each task completes once its vibration
 * time has passed.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;

namespace PelsaRix
{
    public class Vibrator : IVibrator
    {
        global::Android.OS.Vibrator vibrator;

        public Vibrator(Context context)
        {
            vibrator = global::Android.OS.Vibrator.FromContext(context);
        }

        public async Task VibrateAffirm()
        {
            int duration = 250;
            vibrator.Vibrate(duration);
            await Task.Delay(duration);
        }

        public async Task VibrateReject()
        {
            // The timings alternate wait and vibrate in ms, giving three 100 ms pulses in 500 ms;
            // -1 disables repeating.
            vibrator.Vibrate(new long[] { 0, 100, 100, 100, 100, 100 }, -1);
            await Task.Delay(500);
        }
    }
}
