// Stands in for Android.Views.View and ViewGroup of the Xamarin.Android bindings: the native views
// a Xamarin.Forms effect gets as Control and Container. Nothing is drawn.
using Android.Graphics.Drawables;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public void SetBackground(Drawable background)
        {
        }
    }

    public class ViewGroup : View
    {
    }
}
