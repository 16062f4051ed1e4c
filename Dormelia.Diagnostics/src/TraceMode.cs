/*
 * Two-state switch, Off or On, held by TraceSettings.Mode, starting at Off.
 */
namespace Dormelia.Diagnostics {
	public enum TraceMode {Off, On}
}
