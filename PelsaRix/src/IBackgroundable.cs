/*
 * Start takes an expiry callback; End is the closing call.
 */
using System;

namespace PelsaRix {
    public interface IBackgroundable {
        void Start(Action expiryHandler);
        void End();
    }
}
