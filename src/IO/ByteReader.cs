/*
 * Hands out a stream's bytes one at a time as chars, refilling a 64 KB buffer only once every byte
 * in it has been returned.
 */
using System.IO;

namespace IMOview.IO
{
	class ByteReader
	{
		private Stream stream;
		byte[] buffer = new byte[65536];
		int readPtr;
		int bytesIn;
		public ByteReader(Stream stream)
		{
			this.stream = stream;
		}

		public char ReadChar()
		{
			int bytesRead;
			if( readPtr >= bytesIn ) // no char in buffer
			{
				bytesRead = stream.Read(buffer, 0, buffer.Length);
				// At end of stream this throws instead of returning a sentinel char.
				if( bytesRead <= 0 )
					throw new EndOfStreamException();
				bytesIn = bytesRead;
				readPtr = 0;
			}

			return (char)buffer[readPtr++];
		}
	}
}
