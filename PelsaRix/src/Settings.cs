/*
 * Opens Android's system settings screen from Forms.Context, which must be a MainActivity for the
 * cast to succeed.
 */
using Android.OS;

using Android.Content;
using Xamarin.Forms;

namespace PelsaRix
{
    public class Settings: ISettings
    {
        public void GoToSettings()
        {
            var context = (MainActivity)Xamarin.Forms.Forms.Context;
            Intent intent = new Intent(Android.Provider.Settings.ActionSettings);
            context.StartActivityForResult(intent, 0);
        }
    }
}
