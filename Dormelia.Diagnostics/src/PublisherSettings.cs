/*
 * Holds one publisher's configuration: an on/off mode starting at Off, assembly and type names,
 * and a bag of other attributes. Each instance gets a fresh Guid, so equal settings still differ
 * by Id.
 */
using System;
using System.Collections.Specialized;
namespace Dormelia.Diagnostics {
	public sealed class PublisherSettings {
		public PublisherMode Mode {
			get { return _mode;}
			set { _mode = value;}
		}
		public Guid Id {
			get { return _id;}
		}
		public string AssemblyName {
			get { return _assemblyName;}
			set { _assemblyName = value;}
		}
		public string TypeName {
			get { return _typeName;}
			set { _typeName = value;}
		}
		public NameValueCollection OtherAttributes {
			get { return _otherAttributes;}
		}
		/// <summary>
		/// NameValueCollection.Add appends, so a repeated name gathers several values instead of
		/// replacing.
		/// </summary>
		public void AddOtherAttribute(string name, string value) {
			_otherAttributes.Add(name, value);
		}
		
		private string _assemblyName;
		private string _typeName;
		private PublisherMode _mode = PublisherMode.Off;
		private NameValueCollection _otherAttributes = new NameValueCollection();
		private Guid _id = Guid.NewGuid();
	}
}
