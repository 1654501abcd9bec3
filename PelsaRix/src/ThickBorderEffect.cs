/*
 * Exports an Android effect resolved as "PelsaRix.ThickBorderEffect", which on attach sets a
 * stroked GradientDrawable as the container's background; detaching leaves that background in
 * place.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using PelsaRix;
using Xamarin.Forms.Platform.Android;

using Xamarin.Forms;

[assembly: ResolutionGroupName("PelsaRix")]
[assembly: ExportEffect(typeof(ThickBorderEffect), "ThickBorderEffect")]

namespace PelsaRix
{
    public class ThickBorderEffect : PlatformEffect
    {
        /// <summary>
        /// Draws a 3-pixel red border behind the element's container.
        /// </summary>
        protected override void OnAttached()
        {
            // Any exception while building or setting the drawable is swallowed, so the container
            // keeps its earlier background.
            try
            {
                var gd = new GradientDrawable();
                gd.SetStroke(3, Android.Graphics.Color.Red);
                Container.SetBackground(gd);
            }
            catch
            { }
        }

        protected override void OnDetached()
        {
        }

    }
}
