// Stand-in for XLabs.Forms (XLabs.Forms.Controls.HybridWebView): a web view whose page calls C#
// callbacks and receives JavaScript calls. No page is shown here: the launcher plays the page,
// delivering what the page sends through InvokeCallback, and every JavaScript call is written
// to stdout as one line.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class HybridWebView : View
    {
        private readonly Dictionary<string, Action<string>> callbacks = new Dictionary<string, Action<string>>();

        /// <summary>
        /// The page shown.
        /// </summary>
        public Uri Uri { get; set; }

        /// <summary>
        /// Registers the action the page reaches under this name; a second registration under the
        /// same name replaces the first.
        /// </summary>
        public void RegisterCallback(string name, Action<string> action)
        {
            lock (callbacks)
            {
                callbacks[name] = action;
            }
        }

        /// <summary>
        /// What the page sends: runs the callback registered under name with data. Throws
        /// KeyNotFoundException when no callback has that name.
        /// </summary>
        public void InvokeCallback(string name, string data)
        {
            Action<string> action;
            lock (callbacks)
            {
                action = callbacks[name];
            }
            action(data);
        }

        /// <summary>
        /// Calls a function of the page: writes one stdout line funcName([parameters as JSON]).
        /// </summary>
        public void CallJsFunction(string funcName, params object[] parameters)
        {
            Console.WriteLine(funcName + "(" + JsonConvert.SerializeObject(parameters ?? new object[0], Formatting.None) + ")");
        }

        /// <summary>
        /// Shows a page shipped with the app: contentFullName is resolved against baseUri, or
        /// against the app's folder when baseUri is null.
        /// </summary>
        public void LoadFromContent(string contentFullName, string baseUri = null)
        {
            Uri = new Uri(new Uri(baseUri ?? new Uri(AppContext.BaseDirectory).AbsoluteUri), contentFullName);
        }
    }
}
