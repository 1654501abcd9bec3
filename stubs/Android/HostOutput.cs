// Part of the Android stand-in (no Android counterpart): what the phone would show or do - a
// notification, a vibration, an alarm, an opened screen - is written as one stdout line
// "<kind> <JSON>", so that scripts and tests reading the launcher's output can see it.
using System;
using Newtonsoft.Json;

namespace Android
{
    static class HostOutput
    {
        public static void Line(string kind, object payload)
        {
            Console.WriteLine(kind + " " + JsonConvert.SerializeObject(payload));
        }
    }
}
