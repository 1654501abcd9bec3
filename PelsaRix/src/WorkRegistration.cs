/*
 * Pairs an identifier with its own CancellationTokenSource and passes the identifier to a callback
 * on Dispose so the owner can unregister it. The callback runs first, so if it throws, the token
 * source is left undisposed.
 */
using System;
using System.Threading;

namespace PelsaRix
{
    public class WorkRegistration<TIdentifier> : IDisposable
    {
        public TIdentifier Identifier { get; }
        public CancellationTokenSource CancellationTokenSource { get; }
        private Action<TIdentifier> disposeAction;

        public WorkRegistration(TIdentifier identifier, Action<TIdentifier> disposeAction)
        {
            Identifier = identifier;
            CancellationTokenSource = new CancellationTokenSource();
            this.disposeAction = disposeAction;
        }

        public void Dispose()
        {
            disposeAction(Identifier);
            CancellationTokenSource.Dispose();
        }
    }
}
