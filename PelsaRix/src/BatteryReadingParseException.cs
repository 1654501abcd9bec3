/*
 * Declares an Exception subclass with no added members; each constructor passes its message and
 * inner exception unchanged to the base Exception.
 */
using System;

using Xamarin.Forms;

namespace PelsaRix {
	public class BatteryReadingParseException : Exception {
		public BatteryReadingParseException() { }
		public BatteryReadingParseException(string message) : base(message) { }
		public BatteryReadingParseException(string message, Exception innerException) : base(message, innerException) { }
	}
}
