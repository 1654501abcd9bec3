/*
 * Bridges JavaScript and C# by registering three callbacks the page's script can call. Each takes
 * a JSON Invocation naming a function, a payload and a callback id; Invoke runs a function from
 * WebCallbackRepository and returns its string results or an error object to
 * xamarinCallbacks.returnValues. Subscribe attaches onNext, onCompleted and onError handlers that
 * forward event data to the matching xamarinCallbacks functions, then reports subscribeFinished.
 * Unsubscribe removes a subscription by callback id and reports unsubscribeFinished.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace PelsaRix
{
    public class PelsaRixWebView : HybridWebView
    {
        private WebCallbackRepository webCallbackRepo { get; }
        private ILogPrinter logger { get; }

        public PelsaRixWebView(WebCallbackRepository webCallbackRepo, ILogPrinter logger)
        {
            this.logger = logger;
            this.webCallbackRepo = webCallbackRepo;
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            // These names are what the script calls; each handler receives the raw JSON argument
            // string.
            RegisterCallback("Invoke", InvokeFunc);
            RegisterCallback("Subscribe", Subscribe);
            RegisterCallback("Unsubscribe", Unsubscribe);
        }

        /// <summary>
        /// Any error thrown by the callback is caught and sent back as a {message, type} object on
        /// the same callback id, so the script's pending call always gets a reply.
        /// </summary>
        public async void InvokeFunc(string argJson)
        {
            Invocation invocation = JsonConvert.DeserializeObject<Invocation>(argJson);

            if (webCallbackRepo.ContainsCallback(invocation.FuncName))
            {
                var func = webCallbackRepo.FindCallback(invocation.FuncName);

                try
                {
                    DateTime start = DateTime.Now;
                    // Substring drops the payload's first and last characters for the log, e.g.
                    // "[1,2]" logs as 1,2; a payload under two characters throws here and is
                    // reported through the catch. Calls to WebCallbackRepository.Log are not
                    // logged.
                    if (invocation.FuncName != "WebCallbackRepository.Log") logger.Print($"CALL START {invocation.FuncName}({invocation.Payload.Substring(1, invocation.Payload.Length - 2)})");
                    string[] results = await func(invocation.Payload);
                    var duration = DateTime.Now - start;
                    if (invocation.FuncName != "WebCallbackRepository.Log") logger.Print($"CALL  END {invocation.FuncName} {duration.TotalSeconds}s");

                    // CallJsFunction is run on the main thread; arguments are the callback id, a
                    // null error and the results.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CallJsFunction("xamarinCallbacks.returnValues", invocation.Callback, null, results);
                    });
                }
                catch (Exception e)
                {
                    var error = new
                    {
                        message = e.Message,
                        type = e.GetType().Name
                    };
                    // Serialized with the repository's serializer so the error object uses the
                    // same naming as other values sent to the script.
                    var token = Newtonsoft.Json.Linq.JToken.FromObject(error, webCallbackRepo.JsonSerializer);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CallJsFunction("xamarinCallbacks.returnValues", invocation.Callback, token);
                    });
                }
            }
            else
            {
                // Same {message, type} shape as the catch branch, with the type named as if a
                // KeyNotFoundException had been thrown.
                CallJsFunction("xamarinCallbacks.returnValues", invocation.Callback, new
                {
                    message = $"Unknown web callback {invocation.FuncName}",
                    type = "KeyNotFoundException"
                });
            }
        }

        public async void Subscribe(string argJson)
        {
            var invocation = JsonConvert.DeserializeObject<Invocation>(argJson);

            if (webCallbackRepo.ContainsEvent(invocation.FuncName))
            {
                logger.Print($"SUBSCRIBE START {invocation.FuncName}({invocation.Payload.Substring(1, invocation.Payload.Length - 2)})");
                try
                {
                    // These handlers call CallJsFunction directly, on whatever thread the
                    // repository invokes them from.
                    Action<string> onNext = (results) =>
                    {
                        CallJsFunction("xamarinCallbacks.onNext", invocation.Callback, results);
                    };

                    Action onCompleted = () =>
                    {
                        CallJsFunction("xamarinCallbacks.onCompleted", invocation.Callback);
                    };

                    Action<string> onError = (error) =>
                    {
                        CallJsFunction("xamarinCallbacks.onError", invocation.Callback, error);
                    };

                    // The callback id is passed along so Unsubscribe can later find this
                    // subscription by it.
                    await webCallbackRepo.SubscribeEvent(invocation.FuncName, invocation.Payload, invocation.Callback, onNext, onCompleted, onError);

                    logger.Print($"SUBSCRIPTION ESTABLISHED {invocation.FuncName}({invocation.Payload.Substring(1, invocation.Payload.Length - 2)})");

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CallJsFunction("xamarinCallbacks.subscribeFinished", invocation.Callback);
                    });
                }
                catch (Exception e)
                {
                    var error = new
                    {
                        message = e.Message,
                        type = e.GetType().Name
                    };
                    var token = Newtonsoft.Json.Linq.JToken.FromObject(error, webCallbackRepo.JsonSerializer);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // A failure to subscribe is reported through returnValues, not onError,
                        // since no subscription was established.
                        CallJsFunction("xamarinCallbacks.returnValues", invocation.Callback, token);
                    });
                }
            }
            else
            {
                CallJsFunction("xamarinCallbacks.returnValues", invocation.Callback, new
                {
                    message = $"Unknown web callback {invocation.FuncName}",
                    type = "KeyNotFoundException"
                });
            }
        }

        /// <summary>
        /// Has no name lookup: the callback id alone identifies the subscription to remove.
        /// </summary>
        public void Unsubscribe(string argJson)
        {
            var invocation = JsonConvert.DeserializeObject<Invocation>(argJson);

            webCallbackRepo.UnsubscribeEvent(invocation.Callback);

            Device.BeginInvokeOnMainThread(() =>
            {
                CallJsFunction("xamarinCallbacks.unsubscribeFinished", invocation.Callback);
            });
        }
    }
}
