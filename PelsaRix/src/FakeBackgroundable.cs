/*
 * Implements IBackgroundable with empty Start and End, so expiryHandler is never invoked.
 */
using System;
using PelsaRix;

namespace PelsaRix
{
    public class FakeBackgroundable : IBackgroundable
    {
        public void Start(Action expiryHandler)
        {

        }

        public void End()
        {

        }
    }
}
