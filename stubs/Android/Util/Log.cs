// Stands in for Android.Util.Log of the Xamarin.Android bindings: log lines go to stderr in
// logcat's brief format.
using System;

namespace Android.Util
{
    public static class Log
    {
        public static int Error(string tag, string msg)
        {
            var line = $"E/{tag}: {msg}";
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}
