// Stands in for Android.Provider.Settings of the Xamarin.Android bindings: the intent action that
// opens the system settings.
namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionSettings = "android.settings.SETTINGS";
    }
}
