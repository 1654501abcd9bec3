using System;
using System.Linq;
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

            // Sent raw rather than through Call, because Call asserts that the error slot of the
            // answer is null.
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
            // Call has already waited for the second insert's answer, so a single line means only
            // the first insert was delivered.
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
            readonly CapturedConsole console;
            int nextId;

            public Page(PelsaRixWebView webView, Newtonsoft.Json.JsonSerializer serializer)
            {
                // Sets up the main Looper and Forms, which the app posts its work to, before any
                // message is sent.
                MainThread.Ensure();
                this.webView = webView;
                this.serializer = serializer;
                console = new CapturedConsole();
            }

            public string Output => console.Text;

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
                // Interlocked.Increment gives each call its own id, e.g. call1 then call2, so an
                // answer left over from an earlier call never matches.
                var id = "call" + Interlocked.Increment(ref nextId);
                // The array has one element per argument; its text travels as the string Payload
                // inside the outer message.
                var payload = JArray.FromObject(args, serializer).ToString();
                Send("Invoke", funcName, payload, id);
                var answer = WaitFor("xamarinCallbacks.returnValues", id);
                // Element 0 is the callback id and element 1 the error, null on success; the first
                // entry of element 2 is a JSON string, parsed below.
                Assert.AreEqual(JTokenType.Null, answer[1].Type, answer.ToString());
                return JToken.Parse((string)answer[2][0]);
            }

            /// <summary>
            /// A line such as f(["x",null]) becomes ["x",null]: the text after "f(" is parsed once
            /// the trailing parentheses are trimmed.
            /// </summary>
            public System.Collections.Generic.IEnumerable<JArray> Lines(string function) =>
                console.CompleteLines()
                    .Where(line => line.StartsWith(function + "(", StringComparison.Ordinal))
                    .Select(line => JArray.Parse(line.Trim().Substring(function.Length + 1).TrimEnd(')')));

            /// <summary>
            /// The arguments of the first call of function for the callback id.
            /// </summary>
            public JArray WaitFor(string function, string callbackId)
            {
                JArray found = null;
                // The predicate stores the match in found as it checks, so the returned line is
                // the one that ended the wait; after 20 seconds the assertion fails and shows all
                // captured output.
                Assert.IsTrue(console.WaitUntil(() =>
                    (found = Lines(function).FirstOrDefault(args => (string)args[0] == callbackId)) != null,
                    TimeSpan.FromSeconds(20)), $"No {function} for {callbackId}:\n{Output}");
                return found;
            }

            public void Dispose() => console.Dispose();
        }
    }
}
