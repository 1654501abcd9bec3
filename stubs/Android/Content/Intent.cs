// Stands in for Android.Content.Intent, BroadcastReceiver and BroadcastReceiverAttribute of the
// Xamarin.Android bindings. An explicit intent names its component by the .NET type.
using System;

namespace Android.Content
{
    public class Intent : Java.Lang.Object
    {
        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext.PackageName, type.FullName);
        }

        public string Action { get; set; }

        public ComponentName Component { get; }

        internal Type ComponentType { get; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        /// <summary>
        /// Same action and same component, as Android compares intents for PendingIntent and
        /// AlarmManager.
        /// </summary>
        public bool FilterEquals(Intent other)
        {
            return other != null && other.Action == Action && other.ComponentType == ComponentType;
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }
}
