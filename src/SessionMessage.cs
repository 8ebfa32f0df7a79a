#region Using directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;

using Finisar.SQLite;


#endregion

namespace Minerex.Financial.Core.Logging.MessageSchema {
	/// <summary>
	/// Valid MessageSchema object which represents a session concept.
	/// </summary>
	public class SessionMessage : Message {

		#region Internal constants

		internal const string UserIdAttr = "userId";
		internal const string SubIdAttr = "subId";
		internal const string DescAttr = "description";
		internal const string ClientIPAttr = "clientIPAddr";

		#endregion

		#region Public instance variables

		public Guid SessionId = Guid.Empty;

		/// <summary>
		/// Null marks an optional attribute: ToXmlString omits the attribute while it stays null.
		/// </summary>
		public string UserId = null;

		public string SubId = null;

		public string Description = null;

		public string ClientIPAddress = null;

		public DateTime StartTime = DateTime.MinValue;

		public string ProcessId = string.Empty;

		#endregion

		#region Constructors

		public SessionMessage() {
		}

		public SessionMessage(Guid sessionId, string userId, string subId,
			string desc, string clientIP, DateTime startTime, 
			string procId) : this() {

			SessionId = sessionId;
			UserId = userId;
			SubId = subId;
			Description = desc;
			ClientIPAddress = clientIP;
			StartTime = startTime;
			ProcessId = procId;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Sessions ignore end times here; the insert below always sends a null end time.
		/// </summary>
		public override void SetEndTime(DateTime endTime) {
			// Do nothing
		}

		/// <summary>
		/// Inserts the message into the database. The sessions are
		/// inserted into the Sessions and SessionProperties tables
		/// in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SqlConnection connection) {
			// Setup to insert into UserSessions table
			SqlCommand cmd = connection.CreateCommand();
			cmd.CommandText = "DbLog_UserSessions_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Initialize stored procedure parameters
			GetStoredProcParameters(cmd);

			// Set stored procedure parameters
			cmd.Parameters["@sessionID"].Value = SessionId;
			cmd.Parameters["@userID"].Value = (object) UserId ?? DBNull.Value;
			cmd.Parameters["@subID"].Value = (object) SubId ?? DBNull.Value;
			cmd.Parameters["@clientIPAddr"].Value = (object) ClientIPAddress ?? DBNull.Value;
			cmd.Parameters["@processUID"].Value = ProcessId;
			cmd.Parameters["@description"].Value = (object) Description ?? DBNull.Value;
			cmd.Parameters["@startTime"].Value = StartTime;
			// A session is always inserted as open; the end time is never set by this message.
			cmd.Parameters["@endTime"].Value = DBNull.Value; 

			// Run the stored procedure to insert sessions in the 
			// UserSessions table.
			cmd.ExecuteNonQuery();

			// Setup to insert properties from the properties list to the
			// SessionProperties table
			cmd.CommandText = 
				"DbLog_UserSessionProperties_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Init parameters
			GetStoredProcParameters(cmd);

			// Set session specific parameter values
			cmd.Parameters["@sessionID"].Value = SessionId;
			cmd.Parameters["@startTime"].Value = StartTime;

			// Loop through all of the properties in property collection 
			// and add them to the database
			foreach(Property prop in properties) {
				cmd.Parameters["@name"].Value = prop.Name;
				cmd.Parameters["@value"].Value = prop.Value;
				cmd.Parameters["@seqNo"].Value = prop.SeqNum;
				cmd.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Inserts the message into the database. The sessions are
		/// not yet supported for the SQLIte format!
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SQLiteConnection connection) {
		}


		public static SessionMessage Parse(XmlElement elem) {
			SessionMessage msg = new SessionMessage();

			msg.SessionId = new Guid(elem.GetAttribute(SessionIdAttr));
			msg.StartTime = ParseTime(elem.GetAttribute(StartTimeAttr),
				"Invalid start time found in session message");
			msg.ProcessId = elem.GetAttribute(ProcessIdAttr);
			// optional attributes stay null when they are absent
			if (elem.HasAttribute(UserIdAttr)) {
				msg.UserId = elem.GetAttribute(UserIdAttr);
			}
			if (elem.HasAttribute(SubIdAttr)) {
				msg.SubId = elem.GetAttribute(SubIdAttr);
			}
			if (elem.HasAttribute(DescAttr)) {
				msg.Description = elem.GetAttribute(DescAttr);
			}
			if (elem.HasAttribute(ClientIPAttr)) {
				msg.ClientIPAddress = elem.GetAttribute(ClientIPAttr);
			}

			foreach (XmlNode childNode in elem.ChildNodes) {
				if (string.Compare(childNode.LocalName, PropertyListElem, true) == 0) {
					msg.Add(Property.Parse(childNode));
				}
			}

			return msg;
		}


		public override string ToXmlString() {
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr, 
				SessionMessageElem);

			xmlWriter.WriteAttributeString(SessionIdAttr,
				SessionId.ToString());
			xmlWriter.WriteAttributeString(StartTimeAttr,
				StartTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo));
			xmlWriter.WriteAttributeString(ProcessIdAttr,
				ProcessId);
			// Null optional values are left out of the XML entirely rather than written as empty
			// attributes.
			if (UserId != null) {
				xmlWriter.WriteAttributeString(UserIdAttr, UserId);
			}
			if (SubId != null) {
				xmlWriter.WriteAttributeString(SubIdAttr, SubId);
			}
			if (Description != null) {
				xmlWriter.WriteAttributeString(DescAttr, Description);
			}
			if (ClientIPAddress != null) {
				xmlWriter.WriteAttributeString(ClientIPAttr, ClientIPAddress);
			}
			if (properties.Count > 0) {
				xmlWriter.WriteStartElement(PropertyListElem);
				foreach (Property propEntry in properties) {
					propEntry.ToXml(xmlWriter);
				}
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();

			return strBuilder.ToString();
		}

		#endregion
	}
}
