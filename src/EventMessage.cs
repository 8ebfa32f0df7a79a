/*
 * Holds one logged event (ids, event code, category, process id, start and optional end time, plus
 * the Property list inherited from Message) and moves it between XML, DataTable rows and SQLite
 * rows. ToXmlString writes a Message element that Parse reads back; previousId and endTime are
 * written only when set and read only when present, so unset values come back as Guid.Empty and
 * DateTime.MinValue. The SqlConnection insert always throws, leaving the DataTable overload for
 * bulk copy. Times use the same yyyy-MM-dd HH:mm:ss:ffffZ form that Message.ParseTime expects.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;
using Minerex.Financial.Core.Logging.Common;
using Finisar.SQLite;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// Represents a message containing a log event.
	/// </summary>
	public class EventMessage : Message
	{
		// XML tags
		internal const string EventCodeAttr = "eventCode";
		internal const string CategoryAttr = "category";
        internal const string TransactionIdAttr = "transactionId";
        internal const string PreviousIdAttr = "previousId";
        /// <summary>
        /// Category is written as this prefix plus uppercase hex, and Parse strips the prefix
        /// before reading hex, so 255 goes out as 0xFF and comes back as 255; text without the
        /// prefix is still read as hex, so 10 becomes 16.
        /// </summary>
        internal const string CategoryHexPrefix = "0x";

		public Guid MessageId = Guid.Empty;
		public string EventCode = null;
		public uint Category = 0;
        public string ProcessId = null;
        public Guid TransactionId = System.Guid.Empty;
        public Guid PreviousId = System.Guid.Empty;
		/// <summary>
		/// MinValue marks an end time that was never set; ToXmlString and the SQLite insert both
		/// test against it to leave the end time out.
		/// </summary>
		public DateTime StartTime = DateTime.MinValue;
		public DateTime EndTime = DateTime.MinValue;

		public EventMessage() : base()
		{}
		
		public EventMessage(Guid msgId, string eventCode, uint category, DateTime startTime, Guid tranId, string procId) : this()
		{
			MessageId = msgId;
			EventCode = eventCode;
			Category = category;
			StartTime = startTime;
			ProcessId = procId;
			TransactionId = tranId;
		}

		public EventMessage(Guid msgId, string eventCode, uint category, DateTime startTime, Guid tranId, string procId, 
        Guid previousId) : this()
		{
			MessageId = msgId;
			EventCode = eventCode;
			Category = category;
			StartTime = startTime;
			ProcessId = procId;
			TransactionId = tranId;
            PreviousId = previousId;
		}

		public override void SetEndTime(DateTime endTime)
		{
			EndTime = endTime;
		}
		
		/// <summary>
		/// Adds one row to messageTable and one row per property to propTable or extPropTable,
		/// chosen by comparing the value's length with the MaxLength of propTable's Value column.
		/// With MaxLength 4000, a 4000-character value stays in propTable and a 4001-character one
		/// goes to extPropTable; DataColumn.MaxLength is -1 when unset, and then every property
		/// lands in extPropTable. The tables must already have the named columns, and nothing is
		/// written to a database here.
		/// </summary>
		public void InsertData(DataTable messageTable, DataTable propTable, DataTable extPropTable)
		{
			// add message to Messages table
			DataRow dr = messageTable.NewRow();
			dr["MessageID"] = MessageId;
            dr["TransactionID"] = TransactionId;
            dr["LinkedMessageID"] = PreviousId;
			dr["ProcessUID"] = ProcessId;
			dr["EventCode"] = EventCode;
			dr["Category"] = Category;
			dr["StartTime"] = StartTime;
			messageTable.Rows.Add(dr);

            //add message properties (Name/Value) to the property tables
			if (properties.Count > 0)
			{
				foreach (Property prop in properties)
				{
					if (prop.Value.Length <= propTable.Columns["Value"].MaxLength)
					{	// doesn't contain a long value
						dr = propTable.NewRow();
						dr["MessageID"] = MessageId;
						dr["Name"] = prop.Name;
						dr["Value"] = prop.Value;
						dr["SeqNo"] = prop.SeqNum;
						dr["StartTime"] = StartTime;
						propTable.Rows.Add(dr);
					}
					else
					{	// contains a long value
						dr = extPropTable.NewRow();
						dr["MessageID"] = MessageId;
						dr["Name"] = prop.Name;
						dr["Value"] = prop.Value;
						dr["SeqNo"] = prop.SeqNum;
						dr["StartTime"] = StartTime;
						extPropTable.Rows.Add(dr);
					}				
				}
			}
		}

		public override void InsertData(SqlConnection connection)
		{
            throw new NotSupportedException("Event messages are inserted using bulk copy");
		}

        public override void InsertData(SQLiteConnection connection)
        {
            SQLiteCommand cmd = connection.CreateCommand();

            // insert message
            if (EndTime > DateTime.MinValue)
            {
                cmd.CommandText = "INSERT INTO Events (MessageID, "
                    + "EventCode, Category, ProcessID, TransactionID, "
                    + "StartTime, Endtime, LinkedMessage) VALUES " 
                    + " (@msgId, @evtCode, @categ, @procId, @tranId, @stime, @etime, @linkMsg)";
                cmd.Parameters.Add("@etime", System.Data.DbType.String).Value = EndTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                cmd.CommandText = "INSERT INTO Events (MessageID, "
                    + "EventCode, Category, ProcessID, TransactionID, "
                    + "StartTime, LinkedMessage) VALUES " 
                    + " (@msgId, @evtCode, @categ, @procId, @tranId, @stime, @linkMsg)";
            }

            cmd.Parameters.Add("@msgId", System.Data.DbType.String).Value = MessageId;
            cmd.Parameters.Add("@evtCode", System.Data.DbType.String).Value = EventCode;
            cmd.Parameters.Add("@categ", System.Data.DbType.UInt32).Value = Category;
            cmd.Parameters.Add("@procId", System.Data.DbType.String).Value = ProcessId;
            cmd.Parameters.Add("@tranId", System.Data.DbType.String).Value = TransactionId;
            cmd.Parameters.Add("@stime", System.Data.DbType.String).Value =  
                StartTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ", DateTimeFormatInfo.InvariantInfo);
            cmd.Parameters.Add("@linkMsg", System.Data.DbType.String).Value = PreviousId;

            cmd.ExecuteNonQuery();

            // insert the message's properties (event data)
            cmd.CommandText = "INSERT INTO EventProperties " 
                + "(MessageID, Keyword, Value, TransactionID) " +
                "VALUES (@msgID, @propName, @propValue, @tranID)";

            cmd.Parameters.Add("@msgID", System.Data.DbType.String);
            cmd.Parameters.Add("@propName", System.Data.DbType.String);
            cmd.Parameters.Add("@propValue", System.Data.DbType.String);
            cmd.Parameters.Add("@tranID", System.Data.DbType.String);

            cmd.Parameters["@msgID"].Value = MessageId;
            cmd.Parameters["@tranID"].Value = TransactionId;

            foreach (Property prop in properties)
            {
                cmd.Parameters["@propName"].Value = prop.Name;
                cmd.Parameters["@propValue"].Value = prop.Value;
                cmd.ExecuteNonQuery();
            }
        }
		
		/// <summary>
		/// messageId, transactionId, category and startTime are required: GetAttribute returns an
		/// empty string for an absent attribute, and the Guid constructor, uint.Parse and ParseTime
		/// all throw on that. previousId and endTime are optional and keep their defaults when
		/// absent.
		/// </summary>
		public static EventMessage Parse(XmlElement elem)
		{
			EventMessage msg = new EventMessage();

			msg.MessageId = new Guid(elem.GetAttribute(MessageIdAttr));
			msg.EventCode = elem.GetAttribute(EventCodeAttr);
			string category = elem.GetAttribute(CategoryAttr);
			if (category.StartsWith(CategoryHexPrefix))
				category = category.Substring(CategoryHexPrefix.Length);
			msg.Category = uint.Parse(category, NumberStyles.AllowHexSpecifier, NumberFormatInfo.InvariantInfo);
			msg.StartTime = ParseTime(elem.GetAttribute(StartTimeAttr), "Invalid start time found in event message");
			msg.ProcessId = elem.GetAttribute(ProcessIdAttr);
			msg.TransactionId = new Guid(elem.GetAttribute(TransactionIdAttr));

			// a missing attribute is read as an empty string
			if (elem.GetAttribute(PreviousIdAttr).Length > 0)
				msg.PreviousId = new Guid(elem.GetAttribute(PreviousIdAttr));
			if (elem.GetAttribute(EndTimeAttr).Length > 0)
				msg.EndTime = ParseTime(elem.GetAttribute(EndTimeAttr), "Invalid end time found in event message");

			// Every child named PropertyList, compared without regard to case, is handed to
			// Property.Parse and the result added; other children are ignored.
			foreach (XmlNode childNode in elem.ChildNodes)
			{
				if (string.Compare(childNode.LocalName, PropertyListElem, true) == 0)
					msg.Add(Property.Parse(childNode));
			}

			return msg;
		}
		
		/// <summary>
		/// Clears the builder that xmlWriter writes into through strWriter, so the returned string
		/// holds only this call's output; each call rebuilds the XML from the current fields.
		/// </summary>
		public override string ToXmlString()
		{
			// construct standard XML message
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr, EventMessageElem);
			
			xmlWriter.WriteAttributeString(MessageIdAttr, MessageId.ToString());
			xmlWriter.WriteAttributeString(EventCodeAttr, EventCode);
            xmlWriter.WriteAttributeString(CategoryAttr, CategoryHexPrefix + Category.ToString("X", NumberFormatInfo.InvariantInfo));

			xmlWriter.WriteAttributeString(StartTimeAttr, StartTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ", DateTimeFormatInfo.InvariantInfo));
			
			xmlWriter.WriteAttributeString(ProcessIdAttr, ProcessId);
			xmlWriter.WriteAttributeString(TransactionIdAttr, TransactionId.ToString());
			// do we have the id of a previous message?
            if (PreviousId != System.Guid.Empty)
                xmlWriter.WriteAttributeString(PreviousIdAttr, PreviousId.ToString());

			// do we have a end time to set?
			if (EndTime != DateTime.MinValue)
				xmlWriter.WriteAttributeString(EndTimeAttr, EndTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ", DateTimeFormatInfo.InvariantInfo));

			// items that are added don't have to be here at construction
			if (properties.Count > 0)
			{
				// The PropertyList element is written only when there are properties; Parse treats
				// its absence as an empty list.
				xmlWriter.WriteStartElement(PropertyListElem);
				foreach (Property prop in properties)
				{
					prop.ToXml(xmlWriter);
				}
				xmlWriter.WriteEndElement();
			}

			xmlWriter.WriteEndElement();

			return strBuilder.ToString();
		}
    }
}
