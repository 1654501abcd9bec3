using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The web page's calls (J0) through PelsaRixWebView and WebCallbackRepository, as the page
    /// sends them and reads the answers.
    /// </summary>
    public class WebBridgeTests : UnitTestBase
    {
        Page page;

        [SetUp]
        public void SetUpPage()
        {
            SetUpContainerWithCurrentOrganization();
            container.GetInstance<WebCallbackRepository>().Autodiscover();
            page = new Page(container.GetInstance<PelsaRixWebView>(), container.GetInstance<WebCallbackRepository>().JsonSerializer);
        }

        [TearDown]
        public void RestoreConsole() => page?.Dispose();

        [Test]
        public void StoredBatteryComesBackAndUnknownNameIsRefused()
        {
            var battery = FakeBattery();
            var stored = page.Call("BatteryRepository.InsertOrReplace", battery);
            Assert.AreEqual(1, (int)stored);

            var all = page.Call("BatteryRepository.FindAll");
            var found = all.Single(b => (string)b["id"] == battery.Id);
            Assert.AreEqual(battery.Identifier, (string)found["identifier"]);

            page.Send("Invoke", "BatteryRepository.NoSuchMethod", "[]", "nope");
            var error = page.WaitFor("xamarinCallbacks.returnValues", "nope")[1];
            Assert.AreEqual("KeyNotFoundException", (string)error["type"]);
        }

        [Test]
        public void EventDeliversChangesUntilUnsubscribed()
        {
            page.Send("Subscribe", "BatteryRepository.ModelChanges", "[]", "changes");
            page.WaitFor("xamarinCallbacks.subscribeFinished", "changes");

            var first = FakeBattery();
            page.Call("BatteryRepository.InsertOrReplace", first);
            var item = page.WaitFor("xamarinCallbacks.onNext", "changes")[1];
            CollectionAssert.AreEqual(new[] { first.Id }, JArray.Parse((string)item).Values<string>());

            page.Send("Unsubscribe", "BatteryRepository.ModelChanges", "[]", "changes");
            page.WaitFor("xamarinCallbacks.unsubscribeFinished", "changes");

            // The change is published inside the insert, before its answer is sent.
            var second = FakeBattery();
            page.Call("BatteryRepository.InsertOrReplace", second);
            Assert.AreEqual(1, page.Lines("xamarinCallbacks.onNext").Count(), page.Output);
        }

        /// <summary>
        /// Plays the page: sends what the page sends to the web view and reads the stdout lines
        /// the XLabs stand-in writes for each call into the page.
        /// </summary>
        public sealed class Page : IDisposable
        {
            readonly PelsaRixWebView webView;
            readonly Newtonsoft.Json.JsonSerializer serializer;
            readonly TextWriter original = Console.Out;
            readonly LineWriter writer = new LineWriter();
            int nextId;

            public Page(PelsaRixWebView webView, Newtonsoft.Json.JsonSerializer serializer)
            {
                MainThread.Ensure();
                this.webView = webView;
                this.serializer = serializer;
                Console.SetOut(writer);
            }

            public string Output => writer.Text;

            public void Send(string callback, string funcName, string payload, string callbackId)
            {
                webView.InvokeCallback(callback, new JObject
                {
                    ["FuncName"] = funcName,
                    ["Payload"] = payload,
                    ["Callback"] = callbackId
                }.ToString());
            }

            /// <summary>
            /// Invokes Class.Method with the arguments written as the app's serializer writes
            /// them (snake_case) and returns the parsed result.
            /// </summary>
            public JToken Call(string funcName, params object[] args)
            {
                var id = "call" + Interlocked.Increment(ref nextId);
                var payload = JArray.FromObject(args, serializer).ToString();
                Send("Invoke", funcName, payload, id);
                var answer = WaitFor("xamarinCallbacks.returnValues", id);
                Assert.AreEqual(JTokenType.Null, answer[1].Type, answer.ToString());
                return JToken.Parse((string)answer[2][0]);
            }

            public System.Collections.Generic.IEnumerable<JArray> Lines(string function) =>
                writer.CompleteLines()
                    .Where(line => line.StartsWith(function + "(", StringComparison.Ordinal))
                    .Select(line => JArray.Parse(line.Trim().Substring(function.Length + 1).TrimEnd(')')));

            /// <summary>
            /// The arguments of the first call of function for the callback id.
            /// </summary>
            public JArray WaitFor(string function, string callbackId)
            {
                JArray found = null;
                Assert.IsTrue(writer.WaitUntil(() =>
                    (found = Lines(function).FirstOrDefault(args => (string)args[0] == callbackId)) != null,
                    TimeSpan.FromSeconds(20)), $"No {function} for {callbackId}:\n{Output}");
                return found;
            }

            public void Dispose() => Console.SetOut(original);
        }

        public sealed class LineWriter : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            int lineStart;

            public override Encoding Encoding => Encoding.UTF8;

            public string Text
            {
                get { lock (text) return text.ToString(); }
            }

            public string[] CompleteLines()
            {
                lock (text) return lines.ToArray();
            }

            public override void Write(char value)
            {
                lock (text)
                {
                    text.Append(value);
                    if (value == '\n')
                    {
                        lines.Add(text.ToString(lineStart, text.Length - lineStart).TrimEnd());
                        lineStart = text.Length;
                        Monitor.PulseAll(text);
                    }
                }
            }

            public override void Write(string value)
            {
                foreach (var c in value ?? "")
                {
                    Write(c);
                }
            }

            public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
            {
                var deadline = DateTime.UtcNow + timeout;
                lock (text)
                {
                    while (!condition())
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            return false;
                        }
                        Monitor.Wait(text, left);
                    }
                    return true;
                }
            }
        }
    }
}
