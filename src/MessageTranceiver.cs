using System;
using System.Net.Sockets;

namespace Minerex.Financial.Core.Logging.MessageSchema
{
	/// <summary>
	/// Summary description for MessageTranceiver.
	/// </summary>
	public class MessageTranceiver
	{
        public static readonly int InitialSendBufSize = 65536;
        /// <summary>
        /// One 64 KiB send buffer shared by all callers; it grows for larger messages and keeps
        /// that size.
        /// </summary>
        private static NetworkMessage sendBuf = new NetworkMessage(InitialSendBufSize);
		
		public MessageTranceiver()
		{
		}
		
		// msg is byte[]
		public static int SendNetworkMessage(NetworkStream stream, SocketFlags flags, byte[] message, int msgSize, int seqNo, int numMsgs)
		{
			// the buffer is shared by all senders, so one message is framed and written at a time
			lock (sendBuf)
			{
				sendBuf.Reset();
				sendBuf.SetMsgToSend(message, msgSize, seqNo, numMsgs);
				
				stream.Write(sendBuf.Buffer, 0, sendBuf.BufferLen);
				return sendBuf.BufferLen;
			}
		}

		/// <summary>
		/// Returns the bytes read by this call. It returns 0 when a non-blocking socket has nothing
		/// to read, and -1 when too few bytes are available to finish the size fields. msg holds
		/// partial state between calls, so the same instance must be passed until IsReady.
		/// </summary>
		public static int ReceiveNetworkMessage(Socket socket, SocketFlags flags, ref NetworkMessage msg)
		{
			// reset the object if it is complete
			if (msg.IsReady)
				msg.Reset();

			// find the available size
			int avail = 0;
			if (!socket.Blocking)
			{
				avail = socket.Available;
			
				// nothing to read
				if (avail == 0)
					return 0;

				// wait until the sizes can be read in full
				if (!msg.HasMsgSize && avail < NetworkMessage.MininumReadForSizes - msg.BufferLen)
					return -1;      // value -1 differentiates from socket error
			}

			// number of bytes read so far
			int numBytesRead = 0;

			// get header and sizes 
			if (!msg.HasMsgSize)
			{
				numBytesRead += GetSizes(socket, flags, ref msg);
				avail -= numBytesRead;
				
				// in this case we are done, either blocking or not
				if ((!socket.Blocking && avail < 1) || !msg.HasMsgSize)
					return numBytesRead;
			}
			
			// add to messages
			if (msg.HasMsgSize && !msg.IsReady)
				numBytesRead += AddToMsgBuf(socket, flags, msg);
			
			return numBytesRead;
		}
		
		/// <summary>
		/// Reads toward the first six bytes: the 4-byte frame length, the version byte and the
		/// header-size byte.
		/// </summary>
		private static int GetSizes(Socket socket, SocketFlags flags, ref NetworkMessage msg)
		{
			// enough for version, and sizes (eg, probably header) 
			int minRead = NetworkMessage.MininumReadForSizes;
			
			int numRead = SktReceive(socket, flags, ref msg, minRead - msg.BufferLen);
			
			msg.BufferLen += numRead;
			if (msg.BufferLen < minRead)
				return msg.BufferLen;
			
			msg.DecodeSizes();
			return numRead;
		}
		
		private static int AddToMsgBuf(Socket socket, SocketFlags flags, NetworkMessage msg)
		{
			if (!msg.HasMsgSize)
				throw new ApplicationException("msg does not have a message size to expect yet");

			// add to buffer goes here
			int numRead = SktReceive(socket, flags, ref msg, msg.NumLeft);
			msg.BufferLen += numRead;
			// The header is decoded once more than HeaderSize bytes are held.
			if (!msg.DecodedHeader && msg.ReadHeader)
				msg.DecodeHeader();
			
			return numRead;
		}
		
		
		private static int SktReceive(Socket socket, SocketFlags flags, ref NetworkMessage msg, int readSize)
		{
			msg.Reserve(readSize);
			// Receive writes at offset BufferLen, after the bytes already held.
			return socket.Receive(msg.Buffer, msg.BufferLen, readSize, flags);
		}
	}
}
