/*
 * Top-level trace configuration: an on/off mode starting at Off, the list of publisher settings,
 * and a type filter judging type names and levels.
 */
using System.Collections;
namespace Dormelia.Diagnostics {
	public sealed class TraceSettings {

		public TraceMode Mode {
			get { return _mode;}
			set { _mode = value;}
		}
		public ArrayList Publishers {
			get {return _publishers ;}
		}
		public void AddPublisher(PublisherSettings settings) {
			_publishers.Add(settings);
		}
		
		public TypeFilter TraceTypeFilter {
			get { return _traceTypeFilter;}
			set { _traceTypeFilter = value;}
		}
		
		private TraceMode _mode = TraceMode.Off;
		private ArrayList _publishers = new ArrayList();
		private TypeFilter _traceTypeFilter = new TypeFilter();
	}
}
