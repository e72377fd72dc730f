/*
 * TCP form of StreamAdapter: the client exists from construction but connects only in Open, which
 * logs host:port first; reads and writes then use its network stream.
 */
using System.Net.Sockets;

namespace IMOview.IO
{
	/// <summary>A connection to 'host:port', e.g. a serial gateway.</summary>
	public class TcpStream : StreamAdapter
	{
		private string host;
		private int port;
		private TcpClient client = new TcpClient();

		public TcpStream(string host, int port)
		{
			this.host = host;
			this.port = port;
		}

		public override void Open()
		{
			logger.Log("Open", host + ":" + port);
			client.Connect(host, port);
			stream = client.GetStream();
		}

		protected override void Dispose(bool disposing)
		{
			if( disposing )
				client.Dispose();
			base.Dispose(disposing);
		}
	}
}
