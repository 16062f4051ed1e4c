/*
 * Selects one TraceMessage field for GetItem; None yields null there.
 */
namespace Dormelia.Diagnostics {
	public enum TraceMessageItemType {
		None = 0,
		Id = 1,
		Level = 2,
		TimeStamp = 3,
		Category = 4,
		Body = 5,
		WindowsIdentityName = 6,
		ThreadIdentityName = 7,
		AdditionalInfo = 8,
		AppDomainName = 9,
		TypeName = 10,
		MethodName = 11,
		MachineName = 12
	}
}
