/*
 * An Android IBackgroundable whose Start and End do nothing, so the expiry handler passed to Start
 * is never called.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;

namespace PelsaRix
{
    public class DroidBackgroundable : IBackgroundable
    {
        public void Start(Action expiryHandler)
        {
        }

        public void End()
        {
        }
    }
}
