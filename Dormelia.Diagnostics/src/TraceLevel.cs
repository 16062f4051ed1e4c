/*
 * Severity levels ordered numerically; higher values admit more verbose messages.
 */
namespace Dormelia.Diagnostics {
	public enum TraceLevel {Off = 0, Error = 1, Warning = 2, Information = 3, Verbose = 4}
}
