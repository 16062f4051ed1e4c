/*
 * Carries one trace record (body, category, level, origin details, timestamp and a name-value bag)
 * and converts it among three forms: remoting serialization through GetObjectData and the
 * protected constructor, XML through WriteXml and ReadXml, and one line of clear text. WriteXml
 * emits only child elements; ToXmlString wraps them in a TraceMessage element, whose end tag is
 * ReadXml's stop marker. A new instance gets a fresh MessageID and the current local time; ReadXml
 * overwrites only fields whose elements it finds.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace Dormelia.Diagnostics {
	/// <summary>
	/// Implementing ISerializable makes the formatter call GetObjectData and the protected
	/// constructor, so both must use the same keys.
	/// </summary>
	[Serializable] 
	public class TraceMessage: ISerializable, ICloneable, IXmlSerializable {
		#region Members
		/// <summary>
		/// Placeholders 0 to 11 follow the argument order in ToClearTextString; change both
		/// together.
		/// </summary>
		private const string TRACEMESSAGE_MESSAGE_CLEARTEXT_STRUCT = "ID: '{0}', Level: '{1}', Body: '{2}', Category: '{3}', Type Name: '{4}', Method Name: '{5}', Machine Name: '{6}', App Domain Name: '{7}', Thread Identity: '{8}', Windows Identity: '{9}', Timestamp: '{10}', Additional Information: '{11}'";
		private const string TRACEMESSAGE_ADDITIONALINFO_CLEARTEXT_STRUCT = "{0}: {1}; ";
		/// <summary>
		/// No setter exists, so this stays 1 unless a deserialization path reads another value.
		/// </summary>
		private int _version = 1;
		/// <summary>
		/// Strings start empty, not null, but constructors and setters can still store null.
		/// </summary>
		private string _body = "";
		private string _category = "";
		private string _typeName = "";
		private string _methodName = "";
		private string _machineName = "";
		private string _appDomainName = "";
	    private string _threadIdentity = "";
	    private string _windowsIdentity = "";
		/// <summary>
		/// Set when the object is created, in local time.
		/// </summary>
		private DateTime _timeStamp = DateTime.Now;
		/// <summary>
		/// Off is rejected by TypeFilter.IsValidToPublish, so a message from the parameterless
		/// constructor needs Level set before it can pass.
		/// </summary>
		private TraceLevel _level = TraceLevel.Off;
		private Guid _messageID = Guid.Empty;
		/// <summary>
		/// The four-argument constructor and the setter can replace this with null;
		/// ToClearTextString, WriteXml and Clone check for that.
		/// </summary>
		private NameValueCollection _additionalInformation = new NameValueCollection();
		
		#endregion
		#region Constructors
		public TraceMessage() {
			_messageID = Guid.NewGuid();
		}
		public TraceMessage(string body, string category, TraceLevel level) {
			_messageID = Guid.NewGuid();
			_body = body;
			_category  = category;
			_level = level;
		}
		/// <summary>
		/// Keeps the caller's collection itself, so the caller's later changes show in the message.
		/// </summary>
		public TraceMessage(string body, string category, NameValueCollection additionalInfo, TraceLevel level) {
			_messageID = Guid.NewGuid();
			_body = body;
			_category  = category;
			_level = level;
			_additionalInformation = additionalInfo;
		}
		/// <summary>
		/// Reads back the fields GetObjectData wrote, so the message arrives whole across remoting.
		/// </summary>
		protected TraceMessage(SerializationInfo info, StreamingContext context) {
			// Keys must match GetObjectData; a missing key makes these getters throw.
			_version = info.GetInt32("version");
			_messageID = (Guid) info.GetValue("messageID", typeof(Guid));
			_machineName = info.GetString("machineName");
			_timeStamp = info.GetDateTime("timeStamp");
			_appDomainName = info.GetString("appDomainName");
			_typeName = info.GetString("typeName");
			_methodName = info.GetString("methodName");
			_threadIdentity = info.GetString("threadIdentity");
			_windowsIdentity = info.GetString("windowsIdentity");
			_body = info.GetString("body");
			_category = info.GetString("category");
			_level = (TraceLevel) info.GetValue("level", typeof(TraceLevel));
			_additionalInformation = (NameValueCollection) info.GetValue("additionalInformation", typeof(NameValueCollection));
		}
		#endregion
		#region Public Methods
		
        #region ISerializable Members

		/// <summary>
		/// Every field goes under a fixed key read back by the protected constructor; renaming one
		/// side breaks the round trip.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("version", _version,  typeof(int));
			info.AddValue("messageID", _messageID,  typeof(Guid));
			info.AddValue("machineName", _machineName,  typeof(string));
			info.AddValue("timeStamp", _timeStamp);
			info.AddValue("appDomainName", _appDomainName,  typeof(string));
			info.AddValue("typeName", _typeName,  typeof(string));
			info.AddValue("methodName", _methodName,  typeof(string));
			info.AddValue("threadIdentity", _threadIdentity,  typeof(string));
			info.AddValue("windowsIdentity", _windowsIdentity,  typeof(string));
			info.AddValue("body", _body,  typeof(string));
			info.AddValue("category", _category,  typeof(string));
			info.AddValue("level", _level,  typeof(TraceLevel));
			info.AddValue("additionalInformation", _additionalInformation,  typeof(NameValueCollection));
		}

        #endregion

		/// <summary>
		/// Value types such as Guid, TraceLevel and DateTime come back boxed; None or an unknown
		/// value returns null.
		/// </summary>
		public object GetItem(TraceMessageItemType propertyType) {
			switch (propertyType) {
				case TraceMessageItemType.AdditionalInfo:
					return AdditionalInformation;
				case TraceMessageItemType.AppDomainName:
					return AppDomainName;
				case TraceMessageItemType.Body:
					return Body;
				case TraceMessageItemType.Category:
					return Category;
				case TraceMessageItemType.Id:
					return  MessageID;
				case TraceMessageItemType.Level:
					return Level;
				case TraceMessageItemType.MachineName:
					return MachineName;
				case TraceMessageItemType.MethodName:
					return MethodName;
				case TraceMessageItemType.ThreadIdentityName:
					return ThreadIdentityName;
				case TraceMessageItemType.TimeStamp:
					return TimeStamp;
				case TraceMessageItemType.TypeName:
					return TypeName;
				case TraceMessageItemType.WindowsIdentityName:
					return WindowsIdentityName;
				default: return null;
			}
		}
		/// <summary>
		/// Reads the field from a throwaway new message. String fields start empty, so they give
		/// typeof(string) through GetType; None yields null and falls to the same default.
		/// </summary>
		public static Type GetItemType(TraceMessageItemType propertyType) {
			TraceMessage msg = new TraceMessage();
			object o = msg.GetItem(propertyType);
			
			if ( o != null ) {
				return o.GetType();
			}
			return typeof(string);
		}
		/// <summary>
		/// The TraceMessage root added here is what ReadXml stops on.
		/// </summary>
		public string ToXmlString() { 
			StringBuilder sb = new StringBuilder();

			using (StringWriter sw = new StringWriter(sb)) {
				using(XmlTextWriter writer = new XmlTextWriter(sw)) {
					writer.Formatting = System.Xml.Formatting.Indented;
					writer.WriteStartElement("TraceMessage");
					this.WriteXml(writer);
					writer.WriteEndElement();
					writer.Close();
					sw.Close();
				}
			}
			return sb.ToString();
		}
		/// <summary>
		/// Example: entries user=a then host=b fill placeholder 11 with "user: a; host: b; ".
		/// </summary>
		public string ToClearTextString() {
			
			StringBuilder sb = new StringBuilder();
		
			if ( _additionalInformation != null ) {
				foreach(string key in _additionalInformation.Keys) {
					// A key with several values prints them comma-joined, as the indexer returns
					// them.
					sb.AppendFormat(CultureInfo.InvariantCulture, TRACEMESSAGE_ADDITIONALINFO_CLEARTEXT_STRUCT, key, _additionalInformation[key]);
				}
			}

            // Without a dateTimeFormat app setting the null format gives DateTime's general
            // format; the ID is upper-cased.
            return string.Format(CultureInfo.InvariantCulture, 
                TRACEMESSAGE_MESSAGE_CLEARTEXT_STRUCT, 
                _messageID.ToString().ToUpper(),
                _level,
                _body,
                _category,
                _typeName,
                _methodName,
                _machineName,
                _appDomainName,
                _threadIdentity,
                _windowsIdentity,
                _timeStamp.ToString(ConfigurationSettings.AppSettings["dateTimeFormat"]),
                sb.ToString());
            }
		
		#endregion

        #region IXmlSerializable Members
		
		/// <summary>
		/// Walks forward from the current node, handling known child elements in any order and
		/// skipping other nodes, until it consumes the TraceMessage end tag or reaches EOF.
		/// </summary>
		public void ReadXml(XmlReader reader) {
			// Names are case-sensitive; an unknown name yields null, which matches no case.
			Hashtable elements = new Hashtable(28, 0.5F);
			elements.Add("Version", 0);
			elements.Add("MessageID", 1);
			elements.Add("Body", 2);
			elements.Add("Category", 3);
			elements.Add("TypeName", 4);
			elements.Add("MethodName",5);
			elements.Add("MachineName", 6);
			elements.Add("AppDomainName", 7);
			elements.Add("ThreadIdentity", 8);
			elements.Add("WindowsIdentity", 9);
			elements.Add("TimeStamp", 10);
			elements.Add("Level", 11);
			elements.Add("AdditionalInformation", 12);

			while (!reader.EOF) {
				if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "TraceMessage")) {
					reader.Read();  // Consume the end element
					break;
				}
				if (reader.NodeType != XmlNodeType.Element) {
					reader.Read();
					continue;
				}
				string readerName = reader.Name;
				// Each case reads its whole element with ReadElementString, which already advances
				// the reader, so it continues past the Read at the bottom.
				switch(elements[readerName]) {
					case 0: // Version
						// Malformed numbers, Guids or dates throw from XmlConvert and stop the
						// read with earlier fields already set.
						_version = XmlConvert.ToInt32(reader.ReadElementString("Version"));
						continue;
					case 1: // MessageID
						_messageID = XmlConvert.ToGuid(reader.ReadElementString("MessageID"));
						continue;
					case 2: // Body:
						_body = reader.ReadElementString("Body");
						continue;
					case 3: // Category:
						_category = reader.ReadElementString("Category");
						continue;
					case 4:	// TypeName
						_typeName = reader.ReadElementString("TypeName");
						continue;
					case 5:	// MethodName
						_methodName = reader.ReadElementString("MethodName");
						continue;
					case 6:	// MachineName
						_machineName = reader.ReadElementString("MachineName");
						continue;
					case 7:	// AppDomainName
						_appDomainName = reader.ReadElementString("AppDomainName");
						continue;
					case 8: //ThreadIdentity
						_threadIdentity = reader.ReadElementString("ThreadIdentity");
						continue;
					case 9: //WindowsIdentity
						_windowsIdentity = reader.ReadElementString("WindowsIdentity");
						continue;
					case 10:	// TimeStamp
						_timeStamp = XmlConvert.ToDateTime(reader.ReadElementString("TimeStamp"));
						continue;
					case 11: // Level
						// Case-insensitive, so "error" and "Error" both give TraceLevel.Error.
						_level = (TraceLevel) Enum.Parse(typeof(TraceLevel), reader.ReadElementString("Level"), true) ;
						continue;
					case 12:	// Name-Value pair collection
						// An empty AdditionalInformation element has no end tag for
						// ReadEndElement, so ReadElementString consumes it instead.
						if (!reader.IsEmptyElement) {									
							reader.ReadStartElement("AdditionalInformation");
							while (!reader.EOF &&reader.NodeType != XmlNodeType.EndElement) {
								// Entries are appended, so a key already present gains a second
								// value.
								if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "Add")) {
									_additionalInformation.Add(reader.GetAttribute("key"), reader.GetAttribute("value"));
								}
								reader.Read();
							}										
							reader.ReadEndElement();
						} else {	
							reader.ReadElementString("AdditionalInformation");
						}
						continue;
				}
				// Skips elements without a case, such as the TraceMessage start tag; their content
				// is then scanned node by node.
				reader.Read();
			}
		}
		
		#endregion

		#region Properties
		
		public int Version {
			get { return _version;}
		}

		public Guid MessageID {
			get { return _messageID;}
			set { _messageID = value;}
		}

		public string MachineName {
			get { return _machineName;}
			set { _machineName = value;}
		}

		public DateTime TimeStamp {
			get { return _timeStamp;}
			set { _timeStamp = value;}
		}

		public string AppDomainName {
			get { return _appDomainName;}
			set { _appDomainName = value;}
		}

		public string TypeName {
			get { return _typeName;}
			set { _typeName = value;}
		}

		public string MethodName {
			get { return _methodName;}
			set { _methodName = value;}
		}

		public string ThreadIdentityName {
		    get { return _threadIdentity;}
		    set { _threadIdentity = value;}
		}

		public string WindowsIdentityName {
		    get { return _windowsIdentity;}
		    set { _windowsIdentity = value;}
		}

		public NameValueCollection AdditionalInformation {
			get { return _additionalInformation;}
			set { _additionalInformation = value;}
		}

		public string Body {
			get { return _body;}
			set { _body = value;}
		}

		public string Category {
			get { return _category;}
			set { _category = value;}
		}

		public TraceLevel Level {
			get { return _level;}
			set { _level = value;}
		}
		#endregion

        #region ICloneable
        /// <summary>
        /// MemberwiseClone shares the immutable strings, but the mutable collection is copied; the
        /// copy keeps the same MessageID.
        /// </summary>
        public object Clone() {
            TraceMessage copy = (TraceMessage) this.MemberwiseClone();
            if (_additionalInformation != null) {
                copy._additionalInformation = new NameValueCollection(_additionalInformation);
            }
            return copy;
        }
        #endregion


        /// <summary>
        /// The caller must open and close the surrounding element, as ToXmlString does.
        /// </summary>
        public void WriteXml(XmlWriter writer) {
			writer.WriteElementString("Version", XmlConvert.ToString(_version));
			writer.WriteElementString("MessageID", XmlConvert.ToString(_messageID));
			writer.WriteElementString("Body", _body);
			writer.WriteElementString("Category", _category);
			writer.WriteElementString("TypeName", _typeName);
			writer.WriteElementString("MethodName",_methodName);
			writer.WriteElementString("MachineName", _machineName);
			writer.WriteElementString("AppDomainName", _appDomainName);
		    writer.WriteElementString("ThreadIdentity", _threadIdentity);
		    writer.WriteElementString("WindowsIdentity", _windowsIdentity);
			writer.WriteElementString("TimeStamp", XmlConvert.ToString(_timeStamp));
			writer.WriteElementString("Level", _level.ToString());
			writer.WriteStartElement("AdditionalInformation");
			// A key holding several values is written once with its comma-joined value, and reads
			// back as that single string. A null collection gives an empty element.
			if (_additionalInformation != null) foreach (string key in _additionalInformation.AllKeys) {
				writer.WriteStartElement("Add");
				writer.WriteAttributeString("key", key);
				writer.WriteAttributeString("value", _additionalInformation[key]);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();		
		}

        public System.Xml.Schema.XmlSchema GetSchema() {
            return null;
        }
    }
}
