// Stands in for Android.Views.View and ViewGroup of the Xamarin.Android bindings: the native views
// a Xamarin.Forms effect gets as Control and Container. Nothing is drawn; the background is kept.
using Android.Graphics.Drawables;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public Drawable Background { get; private set; }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }
    }

    public class ViewGroup : View
    {
    }
}
