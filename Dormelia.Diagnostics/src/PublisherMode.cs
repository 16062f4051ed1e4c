/*
 * Two-state switch, Off or On, held by PublisherSettings.Mode.
 */
namespace Dormelia.Diagnostics {
	public enum PublisherMode {Off, On}
}
