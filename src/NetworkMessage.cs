/*
 * Frames a byte payload behind a 14-byte header for sending and reassembles a received frame in
 * stages. Bytes 0 to 3 hold the total frame length (header plus payload), byte 4 the version, byte
 * 5 the header size, bytes 6 to 9 the sequence number and bytes 10 to 13 the message count, with
 * integers in network byte order. A receiver gathers MininumReadForSizes bytes and calls
 * DecodeSizes, then reads the rest and calls DecodeHeader once past the header; IsReady reports a
 * complete frame, and Reset clears the state but keeps the buffer.
 */
using System;
using System.Net;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	public class NetworkMessage
	{
		public static readonly byte SendHeaderVersion = 1;
		public static readonly byte SendHeaderSize = 14;

		public static readonly int MininumReadForSizes = 6;

		// message String strem data
		private byte[] buffer = new byte[MininumReadForSizes];
		private int bufferLen = 0;

		// in bytes
		private int expectedMsgSize = 0;
		private byte version = 0;
		private int headerSize = 0;
		
		// header values from version 1
		private int sequenceNumber = 0;
		private int numMsgs = 0;
		
		public NetworkMessage()
		{}

		public NetworkMessage(int initSize)
		{
			buffer = new byte[initSize];
		}

		public void Reset()
		{
			bufferLen = 0;
			expectedMsgSize = 0;
			
			// header specific
			version = 0;
			headerSize = 0;
			
			// header values from version 1
			sequenceNumber = 0;
			numMsgs = 0;
		}
		
		public int HeaderSize
		{
			get { return this.headerSize; }
		}
		
		public bool HasMsgSize
		{
			get { return this.expectedMsgSize > 0; }
		}
		
		public int ExpectedMsgSize
		{
			get { return this.expectedMsgSize; }
			set
			{
				this.expectedMsgSize = value;
				// increase the buffer size as required
				if (this.expectedMsgSize > this.buffer.Length)
					this.IncreaseBuffer(this.expectedMsgSize);
			}
		}
		
		public int MsgBodySize
		{
			// subtract header portion
			get { return this.ExpectedMsgSize - HeaderSize; }
		}

		public bool IsReady
		{
			get 
			{ 
				// must have all of the message
				return this.HasMsgSize && this.bufferLen == this.ExpectedMsgSize;
			}
		}

		public int NumLeft
		{
			get { return ExpectedMsgSize - BufferLen; }
		}

		/// <summary>
		/// For a 100-byte payload the frame is 114 bytes: the payload is copied to offset 14,
		/// BufferLen becomes 114, and EncodeHeader writes 114 as 00 00 00 72 into the first four
		/// bytes.
		/// </summary>
		public void SetMsgToSend(byte[] message, int msgSize, int seqNo, int numMsgs)
		{
			if (message == null)
				throw new ArgumentException("bytesToAdd is null");
			
			// make space for adding message to buffer
			if (msgSize + SendHeaderSize > buffer.Length)
				IncreaseBuffer(msgSize + SendHeaderSize);
			
			// set the message size first
			ExpectedMsgSize = msgSize + SendHeaderSize;
			
			// set the message
			System.Array.Copy(message, 0, buffer, SendHeaderSize, msgSize);
			bufferLen = ExpectedMsgSize;
			
			// write out the appropriate header version
			headerSize = SendHeaderSize;
			sequenceNumber = seqNo;
			this.numMsgs = numMsgs;

			EncodeHeader();
		}

		public void Reserve(int numBytesToReserve)
		{
			if (ExpectedMsgSize + numBytesToReserve > BufferLen)
				this.IncreaseBuffer(BufferLen + numBytesToReserve);
		}

		public byte[] Buffer
		{
			get { return this.buffer; }
		}

		public int BufferLen
		{
			get { return this.bufferLen; }
			set { this.bufferLen = value; } 
		}

		/// <summary>
		/// Grows only, never shrinks, and keeps the existing bytes, so data already received
		/// survives a resize.
		/// </summary>
		private void IncreaseBuffer(int newSize)
		{
			if (newSize <= this.buffer.Length)
				return;
			
			byte[] newBuffer = new byte[newSize];
			// copy the old buffer
			System.Array.Copy(this.buffer, 0, newBuffer, 0, this.buffer.Length);
			this.buffer = newBuffer;
		}
		
		private void EncodeHeader()
		{
			// pack the data
			System.Array.Copy(System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(BufferLen)), Buffer, 4);
			Buffer[4] = SendHeaderVersion;
			Buffer[5] = SendHeaderSize;
			System.Array.Copy(System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(sequenceNumber)), 0, Buffer, 6, 4);
			System.Array.Copy(System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(numMsgs)), 0, Buffer, 10, 4);
		}
		
		/// <summary>
		/// Reads only bytes 0 to 5, so it needs MininumReadForSizes bytes in the buffer; setting
		/// ExpectedMsgSize grows the buffer to hold the whole frame. A length of zero or less
		/// leaves HasMsgSize false.
		/// </summary>
		public void DecodeSizes()
		{
			// handle in the next cycle
			headerSize = buffer[5];
			// get the expected size
			ExpectedMsgSize = IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(buffer, 0));
		}
		
		public void DecodeHeader()
		{
			// header vals following version
			version = buffer[4];
			sequenceNumber = IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(buffer, 6));
			numMsgs = IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(buffer, 10));
		}

		public bool ReadHeader
		{
			get { return BufferLen > HeaderSize; }
		}
		
		/// <summary>
		/// Depends on a nonzero message count, so a frame whose header carries a count of zero is
		/// never reported as decoded.
		/// </summary>
		public bool DecodedHeader
		{
			get { return numMsgs > 0; }
		}
		
		public int NumMsgs
		{
			get { return numMsgs; }
		}
	}
}
