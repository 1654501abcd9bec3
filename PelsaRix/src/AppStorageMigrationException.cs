/*
 * An Exception subclass that only passes a message to its base.
 */
using System;

namespace PelsaRix {
    public class AppStorageMigrationException : Exception {
        public AppStorageMigrationException(string message) : base(message) { }
    }
}
