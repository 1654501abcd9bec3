/*
 * Registers workers by identifier, reports whether one is registered and lists identifiers;
 * CancelFirst takes a predicate over identifiers.
 */
using System;
using System.Collections.Generic;

namespace PelsaRix
{
	public interface IWorkRegistrar<TIdentifier>
	{
		WorkRegistration<TIdentifier> RegisterWorker(TIdentifier workIdentifier);
		bool WorkerIsRegistered(TIdentifier identifier);
		void CancelFirst(Func<TIdentifier, bool> predicate);
		IEnumerable<TIdentifier> RegisteredIdentifiers();
	}
}
