/*
 * Exception signalling that a sync cannot proceed because no tracker configurations exist.
 */
using System.Reactive.Subjects;

namespace PelsaRix
{
    public class AttemptedSyncWithoutConfigException : WorkCannotContinueException
    {
        public AttemptedSyncWithoutConfigException() : base("Unable to sync without tracker configurations.") { }
    }
}
