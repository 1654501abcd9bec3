// Stands in for Android.Graphics.Color and Android.Graphics.Drawables.Drawable/GradientDrawable of
// the Xamarin.Android bindings (ThickBorderEffect draws a border with them). Nothing is drawn.
namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public byte A { get; }

        public static Color Red => new Color(255, 0, 0, 255);
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class GradientDrawable : Drawable
    {
        public void SetStroke(int width, Android.Graphics.Color color)
        {
        }
    }
}
