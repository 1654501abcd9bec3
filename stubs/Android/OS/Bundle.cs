// Stands in for Android.OS.Bundle of the Xamarin.Android bindings: the saved instance state an
// activity is created with (the launcher starts fresh, with none).
namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }
}
