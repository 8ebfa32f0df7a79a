/*
 * Base for all logged message kinds: it owns the property list and a StringBuilder, StringWriter
 * and XmlTextWriter chain that subclasses reuse in ToXmlString, and declares the end-time and
 * insert operations each kind must supply. The static Deserialize overloads turn bytes or text
 * into an XmlDocument, collect every Message element and dispatch on its type attribute to the
 * matching subclass's Parse. GetStoredProcParameters fills SqlCommand parameters for stored
 * procedures from a process-wide cache.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using Finisar.SQLite;
using System.Collections;
using Minerex.Financial.Core.Logging;
using Minerex.Financial.Core.Logging.Common;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// Summary description for Message.
	/// </summary>
	public abstract class Message : IDisposable
	{
		// XML tags
        internal const string MessageElem = "Message";
        internal const string EventMessageElem = "EventMessage";
        internal const string ProcessMessageElem = "ProcessMessage";
        internal const string EndTimeMessageElem = "EndTimeMessage";
        internal const string GapMessageElem = "GapMessage";
        internal const string SessionMessageElem = "SessionMessage";
        internal const string TransactionMessageElem = "TransactionMessage";
        internal const string PropertyListElem = "PropertyList";
        internal const string PropertyElem = "Property";

        internal const string ProcessIdAttr = "processId";

        internal const string MessageTypeAttr = "type";
		internal const string MessageIdAttr = "messageId";
        internal const string SessionIdAttr = "sessionId";

		internal const string StartTimeAttr = "startTime";
		internal const string EndTimeAttr = "endTime";
		
		protected XmlTextWriter xmlWriter = null;		
		protected StringWriter strWriter = null;		
		protected StringBuilder strBuilder = null;
        
        /// <summary>
        /// Shared by all instances and keyed by stored procedure name; Synchronized serializes each
        /// single get or set across threads.
        /// </summary>
        public static Hashtable paramCache = Hashtable.Synchronized(new Hashtable());
        
        public ArrayList properties = null;

        public virtual void Add(string property, string value, int seqNum)
        {
            Add(new Property(property, value, seqNum));
        }

        public virtual void Add(System.Enum property, string value, int seqNum)
        {
            Add(new Property(Utility.ConvertToString(property), value, seqNum));
        }

        public virtual void Add(Property property)
        {
            properties.Add(property);
        }

        public virtual void Add(ArrayList propertyList)
        {
            properties.AddRange(propertyList);
        }

        /// <summary>
        /// Builds the writer chain once per message: xmlWriter writes into strWriter, which appends
        /// to strBuilder, so a subclass reads its XML back from strBuilder after writing.
        /// </summary>
        internal Message()
		{
			// Initialize the list of properties.
			properties = new ArrayList();
			// writer used for producing xml
			strBuilder = new StringBuilder();
			strWriter = new StringWriter(strBuilder);
			xmlWriter = new XmlTextWriter(strWriter);
		}

		public virtual byte[] ToXml()
		{
            return System.Text.Encoding.UTF8.GetBytes(ToXmlString());
		}
		
		public abstract void SetEndTime(DateTime endTime);

		public abstract void InsertData(SqlConnection connection);
        
		public abstract void InsertData(SQLiteConnection connection);

		public static ArrayList Deserialize(byte[] xmlData)
		{
            if (xmlData == null)
                return new ArrayList();

			return Deserialize(System.Text.Encoding.UTF8.GetString(xmlData));
		}
		
		/// <summary>
		/// Null or empty text gives an empty list; otherwise LoadXml throws on malformed XML, and
		/// GetElementsByTagName collects Message elements at any depth, so messages nested inside
		/// MessageBlock or MessageRecord elements are found too.
		/// </summary>
		public static ArrayList Deserialize(string xmlStr)
		{
			XmlDocument xmlDoc = new XmlDocument();
            
			if (xmlStr == null || xmlStr.Length == 0)
				return new ArrayList();

			xmlDoc.LoadXml(xmlStr);
			
			return Message.Deserialize(xmlDoc.GetElementsByTagName(MessageElem));
		}
		
		/// <summary>
		/// The type attribute is matched without regard to case against six names; an element with
		/// another type or none, and any node that isn't an element, is skipped rather than
		/// reported.
		/// </summary>
		public static ArrayList Deserialize(XmlNodeList messageNodes)
		{
            ArrayList messages = new ArrayList();
			Message msg = null;

			foreach (XmlNode node in messageNodes)
			{
                if (node is XmlElement)
                {
                    XmlElement msgElem = (XmlElement)node;
                    string msgType = msgElem.GetAttribute(MessageTypeAttr);

                    if (string.Compare(msgType, EventMessageElem, true) == 0)
                    {
                        msg = EventMessage.Parse(msgElem);
                    }
                    else if (string.Compare(msgType, ProcessMessageElem, true) == 0)
                    {
                        msg = ProcessMessage.Parse(msgElem);
                    }
                    else if (string.Compare(msgType, EndTimeMessageElem, true) == 0)
                    {
                        msg = SetEndTimeMessage.Parse(msgElem);
                    }
                    else if (string.Compare(msgType, GapMessageElem, true) == 0)
                    {
                        msg = GapMessage.Parse(msgElem);
                    }
                    else if (string.Compare(msgType, SessionMessageElem, true) == 0)
                    {
                        msg = SessionMessage.Parse(msgElem);
                    }
                    else if (string.Compare(msgType, TransactionMessageElem, true) == 0)
                    {
                        msg = TransactionMessage.Parse(msgElem);
                    }

                    if (msg != null)
                    {
                        messages.Add(msg);
                        // Resetting msg keeps an element of unknown type, which leaves msg
                        // untouched, from adding the previous message a second time.
                        msg = null;
                    }
                }
			}
			
			return messages;
		}

		/// <summary>
		/// Reads a time as ToXmlString writes it; any other text raises ApplicationException(errorMessage).
		/// </summary>
		internal static DateTime ParseTime(string value, string errorMessage)
		{
			try
			{
				// The text must match exactly, with four fraction digits after a colon and a
				// trailing Z, for example 2003-06-11 16:15:19:5620Z; the parsed value is then
				// passed through ToUniversalTime.
				return DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss:ffffZ",
					System.Globalization.DateTimeFormatInfo.InvariantInfo).ToUniversalTime();
			}
			catch (Exception ex)
			{
				throw new ApplicationException(errorMessage, ex);
			}
		}

		public abstract string ToXmlString();
		
		/// <summary>
		/// Commands that aren't stored procedures are left alone. The first call for a procedure
		/// name asks the server for its parameters with DeriveParameters and caches that array;
		/// later calls replace the command's parameters with clones of the cached ones, because a
		/// SqlParameter can belong to only one parameter collection at a time.
		/// </summary>
		public static void GetStoredProcParameters(SqlCommand cmd)
		{
			if (cmd.CommandType != CommandType.StoredProcedure)
				return;
			
			if (paramCache[cmd.CommandText] == null)
			{
				SqlCommandBuilder.DeriveParameters(cmd);		
				SqlParameter[] paramsFromProc = new SqlParameter[cmd.Parameters.Count];
				cmd.Parameters.CopyTo(paramsFromProc, 0);
				paramCache[cmd.CommandText] = paramsFromProc;
			}
			else
			{
				SqlParameter[] paramsFromProc = (SqlParameter[]) paramCache[cmd.CommandText];
				cmd.Parameters.Clear();
				
				foreach(SqlParameter param in paramsFromProc)
					cmd.Parameters.Add((SqlParameter) ((ICloneable) param).Clone());
			}
		}

        /// <summary>
        /// Closing xmlWriter also closes the StringWriter under it.
        /// </summary>
        public virtual void Dispose()
        {
            this.xmlWriter.Close();
        }

	}
}
