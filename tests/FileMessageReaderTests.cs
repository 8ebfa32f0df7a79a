/*
 * Checks FileMessageReader against two kinds of file. In the first, each line holds one message's
 * XML, and the reader must return exactly one message per ReadMessages call, with EndOfStream
 * turning true after the last one. In the second, a malformed line must make ReadMessages throw
 * XmlException and also leave an entry in an event log that is redirected to a temporary
 * directory.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using Minerex.Financial.Core.Logging.MessageSchema;
using Xunit;

namespace Minerex.Financial.Core.Logging.MessageSchema.Tests
{
	public class FileMessageReaderTests
	{
		[Fact]
		public void ReadsALogFileOneMessageACall()
		{
			// as the file logger writes it: one message a line
			Message[] written = MessageTests.MessagesOfEachKind();
			string fileName = Path.GetTempFileName();
			using (StreamWriter sw = new StreamWriter(fileName))
			{
				foreach (Message msg in written)
					sw.WriteLine(msg.ToXmlString());
			}

			FileMessageReader reader = new FileMessageReader(fileName);
			foreach (Message msg in written)
			{
				Assert.False(reader.EndOfStream());
				ArrayList read = reader.ReadMessages();
				// Compares the re-serialized XML rather than the objects, so the check covers
				// every attribute and property the message writes.
				Assert.Equal(msg.ToXmlString(), ((Message) Assert.Single(read)).ToXmlString());
			}
			Assert.True(reader.EndOfStream());
			reader.Close();
			File.Delete(fileName);
		}

		[Fact]
		public void BrokenXmlIsWrittenToTheEventLogAndRethrown()
		{
			string logDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// With Mono's local event log type, entries are written as files under this directory,
			// so the test can search them afterwards.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
			string fileName = Path.GetTempFileName();
			// The gapCount value is unquoted, which makes the line malformed XML.
			File.WriteAllText(fileName, "<Message type=\"GapMessage\" gapCount=3 />\n");

			FileMessageReader reader = new FileMessageReader(fileName);
			Assert.Throws<XmlException>(() => reader.ReadMessages());
			reader.Close();
			File.Delete(fileName);

			string[] entries = Directory.GetFiles(logDir, "*", SearchOption.AllDirectories);
			Assert.Contains(entries, f => File.ReadAllText(f).Contains("XmlException"));
			Directory.Delete(logDir, true);
		}
	}
}
