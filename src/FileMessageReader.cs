using System;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Collections;
using Minerex.Financial.Core.Logging.Common;
using Minerex.Financial.Core.Logging;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// FileMessageReader reads the log file created with the FileLogger, and deserializes
	/// it into it's Message components.
	/// </summary>
	
	/// Test data structure...
	/*
	 * <?xml version="1.0" encoding="utf-8" ?> 
	<MessageRecord>
		<MessageBlock NumMessages="1" BlockSeqNumber="514">
			<Messages>
				<Message type="EventMessage" eventCode="0-70-105" 
				 category="0x2" startTime="2003-06-11 16:15:19:562Z" processId="PROC-DEP#8C" 
				 transactionId="a117f649-6067-46af-99bb-19f8a31bf4e8">
					<PropertyList>
						<Property seqNum="0">Old value: False: New value: True</Property>
						<Property seqNum="0">5</Property>
						<Property seqNum="0">test</Property>
						<Property seqNum="0">setText</Property>
						<Property seqNum="0">6</Property>
						<Property seqNum="0">D05D519B05CEBD8A</Property>
						<Property seqNum="0">Property Changed</Property>
						<Property seqNum="0">System.Windows.Forms.Button, Text: test</Property>
						<Property seqNum="0">PROC-DEP#8B</Property>
					</PropertyList>
				</Message>
			 </Messages>
		</MessageBlock>
	</MessageRecord>
	*/
	public class FileMessageReader
	{
		/// <summary>
		/// A message starts with a line beginning "&lt;Message" and ends on a line ending
		/// "&lt;/Message&gt;" or, with no child elements, " /&gt;".
		/// </summary>
		private readonly string startMsgTag;
		private readonly string shortEndMsgTag;
		private readonly string fullEndMsgTag;
		private StreamReader sr = null;

		public FileMessageReader(string fileName)
		{
			startMsgTag = "<" + Message.MessageElem;
			fullEndMsgTag = "</" + Message.MessageElem + ">";
			shortEndMsgTag = " />";
			// Open the file for reading. 
			this.sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		}

		/// <summary>
		/// Appends every line read, without line breaks, up to and including the first line that
		/// ends a Message element, so one call normally yields one message. At end of stream the
		/// text is empty and an empty list is returned.
		/// </summary>
		public ArrayList ReadMessages()
		{
			StringBuilder xmlStr = new StringBuilder();
			string tempStr = string.Empty;
			
			ArrayList messages = new ArrayList();
			
			try 
			{
				while (sr.Peek() >= 0) 
				{
					tempStr = sr.ReadLine();
					if (tempStr == null)
						break;
					
					// start of Message tag
					if (tempStr.StartsWith(startMsgTag))
					{
						xmlStr.Append(tempStr);
						// end of Message tag
						if (tempStr.EndsWith(fullEndMsgTag))
							break;
						
						if (tempStr.EndsWith(shortEndMsgTag))
							break;
					}
					else if (tempStr.EndsWith(fullEndMsgTag) || tempStr.EndsWith(shortEndMsgTag))
					{
						xmlStr.Append(tempStr);
						break;
					}
					else
					{	// inside the XML tag
						xmlStr.Append(tempStr);	
					}
				}			
				
				messages = Message.Deserialize(xmlStr.ToString());
			}
			catch(Exception e) 
			{
				// The error is logged to the event log and then rethrown with its original stack.
				Utility.WriteToEventLog(System.Diagnostics.EventLogEntryType.Error, e);
				throw;
			}
			return messages;
		}

		public bool EndOfStream()
		{
			return sr.Peek() < 0;
		}

		public void Close()
		{
			sr.Close();
		}
	}
}
