/*
 * Maps type names to the highest TraceLevel allowed; AddType overwrites an earlier level.
 * IsValidToPublish rejects Off messages, then uses the exact name, falling back to "*" only when
 * that name is absent, so an exact entry set to Off blocks a type even if "*" allows it.
 */
using System;
using System.Collections;
namespace Dormelia.Diagnostics {
	public sealed class TypeFilter {
		public void AddType(string typeName, TraceLevel level) {
			if ( _types.Contains(typeName) ) {
				_types[typeName] = level;
			} else {
				_types.Add(typeName, level);
			}
		}
		public bool ContainsType(string typeName) {
			return _types.Contains(typeName);
		}
		public bool IsValidToPublish(string typeName, TraceLevel level) {
			bool retVal = false;
			int levelAsInt = (int) level;
			int configLevelAsInt = 0;

			if ( levelAsInt == (int)  TraceLevel.Off ) {
				return false;
			}
			if ( _types.Contains(typeName)) {
				configLevelAsInt = (int) _types[typeName];
				// Example: configured Warning (2) passes Error (1) and Warning, but not
				// Information (3).
				if (  (configLevelAsInt > (int) TraceLevel.Off) && (levelAsInt <= configLevelAsInt) ) {
					retVal = true;
				}
			} else if ( _types.Contains("*")) {
				configLevelAsInt = (int) _types["*"];
				if (( configLevelAsInt > (int) TraceLevel.Off) &&(levelAsInt <= configLevelAsInt) ) {
					retVal = true;
				}
			}
			return retVal;
		}
		private Hashtable _types = new Hashtable();
	}
}
