// Stands in for Android.Content.Context, ContextWrapper and ComponentName of the Xamarin.Android
// bindings. Every context of the one simulated process (the Application, the activity, a service)
// shares the same assets, resources, package manager and system services.
using Android.App;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string NotificationService = "notification";
        public const string VibratorService = "vibrator";

        static readonly AssetManager assets = new AssetManager();
        static readonly Resources resources = new Resources();
        static readonly PackageManager packageManager = new PackageManager();
        static readonly AlarmManager alarmManager = new AlarmManager();
        static readonly NotificationManager notificationManager = new NotificationManager();
        static readonly Android.OS.Vibrator vibrator = new Android.OS.Vibrator();

        public virtual AssetManager Assets => assets;

        public virtual Resources Resources => resources;

        public virtual PackageManager PackageManager => packageManager;

        public virtual string PackageName => packageManager.Manifest.PackageName;

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AlarmService:
                    return alarmManager;
                case NotificationService:
                    return notificationManager;
                case VibratorService:
                    return vibrator;
                default:
                    return null;
            }
        }

        public virtual ComponentName StartService(Intent service)
        {
            return Service.Start(service);
        }
    }

    /// <summary>
    /// Android's ContextWrapper is built around a base context and forwards calls to it. This one
    /// takes no base and answers from the shared statics of Context.
    /// </summary>
    public class ContextWrapper : Context
    {
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }

        public string ClassName { get; }
    }
}
