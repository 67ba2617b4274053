/*
 * Runs a TCP listener that waits for a client, sends it a line break and then reads its messages.
 * When a message holds base64 text between ByteContent tags, that text is decoded. If the decoded
 * text has a ScanGuid, the server answers OK, closes the stream and stores any Barcode_Value in
 * outMsg. StopServer closes the client and listener and clears started, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Scanner
{
	class QRServer
	{
		public TcpListener server = null;
		TcpClient client = null;
		string inMsg = "";
		/// <summary>
		/// Last barcode received; this class only writes it.
		/// </summary>
		public string outMsg = "";
		public bool started = false;
		public string IP = "";
		public bool scanning = false;
		public int port = 6069;

		public QRServer()
		{
		}

		/// <summary>
		/// Blocks on AcceptTcpClient and then loops until StopServer, so it must run off the UI thread. IP
		/// must be a literal address or Parse throws.
		/// </summary>
		public void StartServer()
		{
			IPAddress localAddr = IPAddress.Parse(IP);
			Byte[] dataOut = null;
			server = new TcpListener(localAddr, port);
			server.Start();

			started = true;

			String scanGuid = "";
			Byte[] data = new Byte[2560];

			client = server.AcceptTcpClient();

			while (started)
			{
				try
				{
					dataOut = System.Text.Encoding.ASCII.GetBytes("\r\n");
					if (client.Connected)
					{
						NetworkStream stream = client.GetStream();
						stream.Write(dataOut, 0, dataOut.Length);
						stream.Flush();

						int read;
						while ((read = stream.Read(data, 0, data.Length)) != 0)
						{
							stream.Flush(); ;
							inMsg = System.Text.Encoding.UTF8.GetString(data, 0, read);
							inMsg = inMsg.Replace("\r\n", "");
							// Text after the first NUL character is dropped.
							int nul = inMsg.IndexOf('\0');
							if (nul >= 0) inMsg = inMsg.Substring(0, nul);
							
							if (inMsg.Length > 0)
                            {
								string content = Between(inMsg, "<ByteContent>", "</ByteContent>");
								if (content != null)
								{
									inMsg = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(content));
									string guid = Between(inMsg, "<ScanGuid>", "</ScanGuid>");
									if (guid != null)
									{
										scanGuid = guid;

										dataOut = System.Text.Encoding.ASCII.GetBytes("OK");
										stream.Write(dataOut, 0, dataOut.Length);
										stream.Flush();
										stream.Close();

										string barcode = Between(inMsg, "<Barcode_Value>", "</Barcode_Value>");
										if (barcode != null) outMsg = barcode;
									}
								}
							}

							data = new Byte[2560];
						}
					}
					else
					{
						// Once the client is gone, the loop waits here for the next one.
						if (client != null) client.Close();

						client = server.AcceptTcpClient();
					}
				}
				catch (Exception e)
				{

				}
			}
		}

		/// <summary>
		/// Returns the text between the first open tag and the next close tag after it, or null if
		/// either is missing. For '&lt;a&gt;xy&lt;/a&gt;' with '&lt;a&gt;' and '&lt;/a&gt;': start
		/// is 0+3=3, end is 6, and the result is 'xy'.
		/// </summary>
		private static string Between(string text, string open, string close)
		{
			int start = text.IndexOf(open, StringComparison.Ordinal);
			if (start < 0) return null;
			start += open.Length;
			int end = text.IndexOf(close, start, StringComparison.Ordinal);
			if (end < 0) return null;
			return text.Substring(start, end - start);
		}

		public void StopServer()
		{
			if (client != null) client.Close();
			if (server != null) server.Stop();
			server = null;
			started = false;
		}
	}
}
