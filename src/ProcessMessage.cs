#region Using directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;

using Minerex.Financial.Core.Logging.Common;

#endregion

namespace Minerex.Financial.Core.Logging.MessageSchema {


	/// <summary>
	/// Valid MessageSchema object which represents a process concept.
	/// </summary>
	/// <remarks>
	///	<para>
	/// <h3>Format of a process message:</h3>
	/// <code>
	///	//pm:ProcessMessage(univProcessId, startTime) [endTime]
	///	//{
	///	//   //pm:PropertyList()
	///	//   //{
	///	//      //pm:Property(name,value,seqNum)
	///	//      //:
	///	//      //:
	///	//   //}
	///	//}
	/// </code>
	/// </para>
	/// </remarks>
	public class ProcessMessage : Message {

		#region Public instance variables

		/// <summary>
		/// Process identity on the SQL Server side is this id plus StartTime; both are sent again
		/// for the property rows so they attach to the same process.
		/// </summary>
		public string UnivProcessId = string.Empty;
		public DateTime StartTime = DateTime.MinValue;
		public DateTime EndTime = DateTime.MinValue;

		#endregion

		#region Constructors

		public ProcessMessage() {
		}

		public ProcessMessage(string processId, DateTime startTime) : this() {
			UnivProcessId = processId;
			StartTime = startTime;
		}

		#endregion

		#region Public methods

		public override void SetEndTime(DateTime endTime) {
			EndTime = endTime;
		}


		/// <summary>
		/// Inserts the message into the database. The processes are
		/// inserted into the Processes and ProcessProperties tables
		/// in the logging database.
		/// </summary>
		/// <param name="connection">Database connection to which data should
		/// be written.</param>
		public override void InsertData(SqlConnection connection) {
			// Setup to insert into Processes table
			SqlCommand cmd = connection.CreateCommand();
			cmd.CommandText = "DbLog_AppProcesses_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Initialize stored procedure parameters
			GetStoredProcParameters(cmd);

			// Set stored procedure parameters
			cmd.Parameters["@processUID"].Value = UnivProcessId;
			cmd.Parameters["@startTime"].Value = StartTime;

			// This will get set if applicable from properties, but
			// must be initialized to Nothing first.
			cmd.Parameters["@hostName"].Value = DBNull.Value;
			cmd.Parameters["@processUserName"].Value = DBNull.Value;
			cmd.Parameters["@processName"].Value = DBNull.Value;
			cmd.Parameters["@processID"].Value = DBNull.Value;
			cmd.Parameters["@IPAddress"].Value = DBNull.Value;
			cmd.Parameters["@appName"].Value = DBNull.Value;
			cmd.Parameters["@appVersion"].Value = DBNull.Value;
			// DateTime.MinValue means no end time yet, so the column gets a database null instead
			// of year 1.
			if (EndTime != DateTime.MinValue) {
				cmd.Parameters["@endTime"].Value = EndTime;
			}
			else {
				cmd.Parameters["@endTime"].Value = DBNull.Value;
			}

			// Loop through property list to retrieve non-DB specific,
			// core properties for inserting into database
			foreach (Property prop in properties) {
				// Insert the properties into the Processes table of
				// required
				if (prop.Name == Utility.ConvertToString(
					CoreProperty.ProcessHostName)) {
					cmd.Parameters["@hostName"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ProcessUserName)) {
					cmd.Parameters["@processUserName"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ProcessName)) {
					cmd.Parameters["@processName"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ProcessId)) {
					cmd.Parameters["@processID"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ProcessIPAddress)) {
					cmd.Parameters["@IPAddress"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ApplicationName)) {
					cmd.Parameters["@appName"].Value = prop.Value;
				}
				else if (prop.Name == Utility.ConvertToString(
					CoreProperty.ApplicationVersion)) {
					cmd.Parameters["@appVersion"].Value = prop.Value;
				}
			}
			
			// Run command to add a process
			cmd.ExecuteNonQuery();

			// Setup to insert properties from the properties list to the
			// database tables as well
			cmd.CommandText = "DbLog_AppProcessProperties_ins_sp";
			cmd.CommandType = CommandType.StoredProcedure;

			// Init parameters
			GetStoredProcParameters(cmd);

			// Set process specific parameter values
			cmd.Parameters["@processUID"].Value = UnivProcessId;
			cmd.Parameters["@startTime"].Value = StartTime;

			// Loop through all of the properties in property collection 
			// and add them to the database
			foreach (Property prop in properties) {
				cmd.Parameters["@name"].Value = prop.Name;
				cmd.Parameters["@value"].Value = prop.Value;
				cmd.Parameters["@seqNo"].Value = prop.SeqNum;
				cmd.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Inserts the message contents into the SQLite database.
		/// </summary>
		/// <param name="connection">Sqlite database connection to which data should
		/// be written.</param>
		public override void InsertData(Finisar.SQLite.SQLiteConnection connection) {
			Finisar.SQLite.SQLiteCommand cmd = connection.CreateCommand();
			//
			// Check to see if this process is already in the Processes table
			//
			cmd.CommandText = "Select * from Processes where ProcessID = '" + EscapeSql(UnivProcessId) + "'";
			Finisar.SQLite.SQLiteDataReader reader = cmd.ExecuteReader();
			bool insertProcess = true;
			if (reader.Read()) {
				insertProcess = false;
			}
			reader.Close();
			// A process already in the table keeps its row; only its properties are refreshed.
			// StartTime and EndTime are not stored in this file.
			if (insertProcess) {
				//
				// Not found, insert into the Processes table
				//
				cmd.CommandText = "INSERT INTO Processes (ProcessID) VALUES ('" + EscapeSql(UnivProcessId) + "')";
				cmd.ExecuteNonQuery();

				//
				// Add the properties to the ProcessProperties table
				//
				foreach (Property p in properties) {
					cmd.CommandText = "INSERT INTO ProcessProperties (ProcessID, Name, Value) VALUES ('" 
						+ EscapeSql(UnivProcessId) + "','" + EscapeSql(p.Name) + "','" + EscapeSql(p.Value) + "')";
					cmd.ExecuteNonQuery();
				}			
			}
			else {
				//
				// It was found, update some data
				//
				foreach (Property p in properties) {
					cmd.CommandText = "UPDATE ProcessProperties SET Value = '" + EscapeSql(p.Value) + "' where  " +
						"ProcessID = '" + EscapeSql(this.UnivProcessId) + "' and Name = '" + EscapeSql(p.Name) + "'";
					int aRowsChanged = cmd.ExecuteNonQuery();
					// Zero rows changed means this property name is new for the process, so it is
					// inserted; names already present are updated in place.
					if (aRowsChanged <= 0) {
						// there was no entry, add one
						cmd.CommandText = "INSERT INTO ProcessProperties (ProcessID, Name, Value) VALUES ('" 
							+ EscapeSql(UnivProcessId) + "','" + EscapeSql(p.Name) + "','" + EscapeSql(p.Value) + "')";
						cmd.ExecuteNonQuery();
					}
				}
			}			
		}


		public static ProcessMessage Parse(XmlElement elem) {
			ProcessMessage msg = new ProcessMessage();

			msg.UnivProcessId = elem.GetAttribute(ProcessIdAttr);
			try {
				// The format must match ToXmlString exactly; the trailing Z is a literal, and each
				// time part uses a colon, including the one before the fraction, as in "2010-03-05
				// 14:07:09:1234Z".
				msg.StartTime = DateTime.ParseExact(elem.GetAttribute(StartTimeAttr),
					"yyyy-MM-dd HH:mm:ss:ffffZ",
					DateTimeFormatInfo.InvariantInfo).ToUniversalTime();
			}
			catch (Exception ex) {
				throw new ApplicationException("Invalid start time found in event message", ex);
			}

			string strEndTime = elem.GetAttribute(EndTimeAttr);
			// A missing end attribute returns an empty string, so EndTime stays MinValue, which
			// means no end time.
			if (strEndTime != null && strEndTime.Length > 0) {
				try {
					msg.EndTime = DateTime.ParseExact(strEndTime,
						"yyyy-MM-dd HH:mm:ss:ffffZ",
						DateTimeFormatInfo.InvariantInfo).ToUniversalTime();
				}
				catch (Exception ex) {
					throw new ApplicationException("Invalid end time found in event message", ex);
				}
			}

			XmlNode childNode = null;
			for (int i = 0; i < elem.ChildNodes.Count; i++) {
				childNode = elem.ChildNodes[i];

				// Element names match case-insensitively; any other child node is ignored.
				if (string.Compare(childNode.LocalName, PropertyListElem, true)
					== 0) {
					// The child node is a property list
					msg.Add(Property.Parse(childNode));
				}
			}
			
			return msg;
		}


		public override string ToXmlString() {
			// strBuilder is assumed to be the buffer behind xmlWriter, so clearing it first keeps
			// text from an earlier call out of the result.
			strBuilder.Length = 0;
			xmlWriter.WriteStartElement(MessageElem);
			xmlWriter.WriteAttributeString(MessageTypeAttr,
				ProcessMessageElem);

			xmlWriter.WriteAttributeString(ProcessIdAttr,
				UnivProcessId);
			xmlWriter.WriteAttributeString(StartTimeAttr,
				StartTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
				DateTimeFormatInfo.InvariantInfo));
			if (EndTime != DateTime.MinValue) {
				xmlWriter.WriteAttributeString(EndTimeAttr,
					EndTime.ToString("yyyy-MM-dd HH:mm:ss:ffffZ",
					DateTimeFormatInfo.InvariantInfo));
			}

			// The PropertyList element is written only when there are properties, so Parse sees no
			// list and adds none.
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

		#region Private methods

		/// <summary>
		/// Doubles single quotes so a value cannot end the SQL string literal early. Null stays
		/// null.
		/// </summary>
		private static string EscapeSql(string value) {
			return value == null ? null : value.Replace("'", "''");
		}

		#endregion
	}
}
