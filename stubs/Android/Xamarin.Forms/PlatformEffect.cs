// Stands in for Xamarin.Forms.Platform.Android.PlatformEffect of the Xamarin.Forms Android platform:
// the base of an Android effect, whose Container and Control are Android views. With no native
// renderers here, no effect is ever attached.
namespace Xamarin.Forms.Platform.Android
{
    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }
}
