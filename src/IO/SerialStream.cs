/*
 * Ties a StreamAdapter to a named serial port: Open logs the name, opens the port and passes I/O
 * to its BaseStream; Dispose releases the port.
 */
using System.IO.Ports;

namespace IMOview.IO
{
	/// <summary>A connection to a serial port, e.g. "COM7".</summary>
	public class SerialStream : StreamAdapter
	{
		private SerialPort port;

		public SerialStream(string portName)
		{
			port = new SerialPort(portName);
		}

		public override void Open()
		{
			logger.Log("Open", port.PortName);
			port.Open();
			stream = port.BaseStream;
		}

		protected override void Dispose(bool disposing)
		{
			if( disposing )
				port.Dispose();
			base.Dispose(disposing);
		}
	}
}
