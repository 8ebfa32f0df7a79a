/*
 * Holds one name/value pair with a sequence number and converts it to and from XML. Parse reads
 * every element child of a property-list node into an ArrayList of Property objects, and ToXml
 * writes one property element into a writer that the caller has already positioned inside its list
 * element. ProcessMessage and SessionMessage use both methods for their property lists.
 */
#region Using directives

using System;
using System.Collections;
using System.Globalization;
using System.Xml;

#endregion

namespace Minerex.Financial.Core.Logging.MessageSchema {
	/// <summary>
	/// A named property value with a sequence number.
	/// </summary>
	public class Property {

		#region Internal constants

		internal const string NameAttr = "name";
		internal const string ValueAttr = "value";
		internal const string SeqNumAttr = "seqNum";

		#endregion

		#region Public instance variables

		public string Name = string.Empty;
		public string Value = string.Empty;
		public int SeqNum = 0;

		#endregion

		#region Constructors

		public Property() {
		}

		public Property(string property, string pvalue, int seqNum) {
			Name = property;
			Value = pvalue;
			SeqNum = seqNum;
		}

		#endregion

		#region Public methods
		
		public static ArrayList Parse(XmlNode propListNode) {
			ArrayList props = new ArrayList();

			Property prop;
			XmlElement propElem;
			foreach (XmlNode node in propListNode.ChildNodes) {
				// Whitespace, comment and text children are skipped: they fail the XmlElement cast
				// and are never added.
				prop = new Property();
				propElem = node as XmlElement;
				if (propElem != null) {
					prop.Name = propElem.GetAttribute(NameAttr);
					prop.Value = propElem.GetAttribute(ValueAttr);
					try {
						// GetAttribute returns an empty string when seqNum is absent, so int.Parse
						// fails and the error is rethrown as an ApplicationException.
						prop.SeqNum = int.Parse(
							propElem.GetAttribute(SeqNumAttr),
							NumberFormatInfo.InvariantInfo);
					}
					catch (Exception ex) {
						throw new ApplicationException(
							"Invalid property sequence number found",
							ex);
					}
					props.Add(prop);
				}
			}

			return props;
		}

		public void ToXml(XmlTextWriter xmlWriter) {
			// Don't allow writing empty Name values
			if (Name == string.Empty) {
				// A property with an empty name writes nothing, so it is lost when the XML is
				// parsed again.
				return;
			}

			xmlWriter.WriteStartElement(Message.PropertyElem);
			xmlWriter.WriteAttributeString(NameAttr,
				Name);
			xmlWriter.WriteAttributeString(ValueAttr,
				Value);
			xmlWriter.WriteAttributeString(SeqNumAttr,
				System.Convert.ToString(SeqNum));
			xmlWriter.WriteEndElement();
		}

		#endregion
	}
}
