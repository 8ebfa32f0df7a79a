/*
 * Wraps a numbered group of messages for transport, holding the inner XML of the block's Messages
 * element as text and turning it into Message objects only when Messages is first read.
 * Deserialize parses text that may contain several MessageBlock elements, checks each one's count
 * and sequence number, and keeps both the parsed list and the raw inner XML. ToXmlString writes
 * that raw text back inside fresh MessageBlock and Messages elements.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Globalization;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// The MessageBlock represents block of messages. 
	/// </summary>
	public class MessageBlock
	{
		// XML tags
        internal const string MessageBlockElem = "MessageBlock";
		internal const string NumMessagesAttr = "NumMessages";
		internal const string SeqNumberAttr = "BlockSeqNumber";
        internal const string DataElem = "Messages";

		private StringWriter strWriter = null;
		private StringBuilder strBuilder = null;
		private XmlTextWriter xmlWriter = null;
        private int numMessages = 0;
        private int seqNumber = -1;

		// Holds the messages as an xml string; they are deserialized lazily
		private string messageXmlStr = string.Empty;
		private ArrayList messages = null;
		
		public ArrayList Messages
		{
			get
			{
                // The first read parses messageXmlStr through Message.Deserialize and caches the
                // list; an empty string gives an empty list.
                if (messages == null)
                {
                    messages = Message.Deserialize(messageXmlStr);
                }
				return messages;
			}
		}

		public int NumMessages
		{
			get { return numMessages; }
		}

		public int SequenceNumber
		{
			get { return seqNumber; }
		}
		
		public MessageBlock() : this(0, -1, string.Empty, null)
		{}
		
		/// <summary>
		/// data.Length is read before the chained constructor runs, so this overload needs a
		/// non-null array; the four-argument form accepts null and then keeps an empty string. Only
		/// the first numBytes bytes are decoded, so bytes past numBytes in a larger array are
		/// ignored.
		/// </summary>
		public MessageBlock(int numMsgs, int seqNum, byte[] data) : this(numMsgs, seqNum, data, data.Length)
		{}
        
		public MessageBlock(int numMsgs, int seqNum, byte[] data, int numBytes) : this(numMsgs, seqNum, string.Empty, null)
		{
			if (data != null)
				messageXmlStr = Encoding.UTF8.GetString(data, 0, numBytes);
		}
		
		public MessageBlock(int numMsgs, int seqNum, string xmlData, ArrayList messageList)
		{
			numMessages = numMsgs;
			seqNumber = seqNum;
			messageXmlStr = xmlData;
			messages = messageList;
			
			// writer used for producing xml
			strBuilder = new StringBuilder();
			strWriter = new StringWriter(strBuilder);
			xmlWriter = new XmlTextWriter(strWriter);
		}

		public static ArrayList Deserialize(byte[] xmlData)
		{
			return Deserialize(Encoding.UTF8.GetString(xmlData));
		}

		public static ArrayList Deserialize(byte[] xmlData, int index, int count)
		{
			return Deserialize(Encoding.UTF8.GetString(xmlData, index, count));
		}
		
		/// <summary>
		/// Any invalid block throws ApplicationException and discards blocks already parsed. A
		/// count of zero or less stays at -1, so NumMessages="0" is reported as an invalid count of
		/// -1; a negative BlockSeqNumber is likewise reported as -1. A non-numeric attribute makes
		/// int.Parse throw FormatException instead. The count is not compared with the number of
		/// messages actually parsed.
		/// </summary>
		public static ArrayList Deserialize(string xmlStr)
		{
			ArrayList blockMessages = new ArrayList();
			
			if (xmlStr == null || xmlStr.Length == 0)
				return blockMessages;

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xmlStr);
			XmlNodeList messageBlocks = xmlDoc.GetElementsByTagName(MessageBlockElem);
			
			ArrayList messages = null;
			string messagesXml = string.Empty;
			int numMsgsInBlock, seqNumber, value;
			foreach (XmlNode blockNode in messageBlocks)
			{
			    if (blockNode is XmlElement)
			    {
				    XmlElement blockElem = (XmlElement) blockNode;
				    messages = null;
				    numMsgsInBlock = -1;
				    seqNumber = -1;
				    value = -1;
				    
				    string val = blockElem.GetAttribute(NumMessagesAttr);
				    if (val != null && val.Length > 0)
				    {
					    value = int.Parse(val, NumberFormatInfo.InvariantInfo);
					    if (value > 0)
						    numMsgsInBlock = value;
				    }
				    
				    val = blockElem.GetAttribute(SeqNumberAttr);
				    if (val != null && val.Length > 0)
				    {
					    value = int.Parse(val, NumberFormatInfo.InvariantInfo);
					    if (value >= 0)
						    seqNumber = value;
				    }
				    
				    // read messages here
				    foreach (XmlNode node in blockElem.ChildNodes)
				    {
					    // If a block has more than one Messages child, the last one's messages and
					    // inner XML are kept.
					    if (string.Compare(node.LocalName, DataElem, true) == 0)
					    {
						    messages = Message.Deserialize(node.ChildNodes);						    
						    messagesXml = node.InnerXml;
					    }
				    }
				    
				    // add the block if it has both items we need
				    if (messages != null && messages.Count > 0 && seqNumber >= 0 && numMsgsInBlock > 0)
				    {
					    blockMessages.Add(new MessageBlock(numMsgsInBlock, seqNumber, messagesXml, messages));
				    }
				    else
				    {
					    string errorMessage = String.Empty;
					    if (messages == null || messages.Count == 0)
					    {
						    errorMessage = "No XML data found in the message block";
					    }
					    else if (seqNumber < 0)
					    {
						    errorMessage = String.Format("Negative sequence number ({0}) found in message block", seqNumber);
					    }
					    else if (numMsgsInBlock < 0)
					    {
						    errorMessage = String.Format("Invalid message count ({0}) found in message block", numMsgsInBlock);
					    }
						
					    throw new ApplicationException(errorMessage);
				    }
			    }
			}
			
			return blockMessages;
		}

		public byte[] ToXml()
		{
			return System.Text.Encoding.UTF8.GetBytes(ToXmlString());
		}

		/// <summary>
		/// WriteRaw copies messageXmlStr without escaping, so it must already be valid XML content;
		/// the messages list is not re-serialized, so objects added to it after construction do not
		/// appear in the output.
		/// </summary>
		public string ToXmlString()
		{
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageBlockElem);
			xmlWriter.WriteAttributeString(NumMessagesAttr, numMessages.ToString(NumberFormatInfo.InvariantInfo));
			xmlWriter.WriteAttributeString(SeqNumberAttr, seqNumber.ToString(NumberFormatInfo.InvariantInfo));
            xmlWriter.WriteStartElement(DataElem);				
            xmlWriter.WriteRaw(messageXmlStr);
            xmlWriter.WriteEndElement();

			xmlWriter.WriteEndElement();
			
			return strBuilder.ToString();
		}
    }
}
