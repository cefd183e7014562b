namespace UsbLibrary
{
	using System;
	using System.IO;
	using System.Threading;

	/*!
		@brief An open hidraw device node: output reports are written to it, and a background
		thread reads its input reports
	*/
	public class SpecifiedDevice
	{
		/// <summary>
		/// Two streams on one node, each opened with FileShare.ReadWrite so the second open is not
		/// refused by the first. A buffer size of 1 turns off FileStream buffering, so each report
		/// is one write and each read returns what the node gives.
		/// </summary>
		FileStream reader;
		FileStream writer;

		/// <summary>
		/// Raised on the reading thread with each 64-byte input report, behind report id 0.
		/// </summary>
		public event DataRecievedEventHandler DataRecieved;
		public event DataSendEventHandler DataSend;

		public SpecifiedDevice(string node)
		{
			writer = new FileStream(node, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			reader = new FileStream(node, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			Thread thread = new Thread(ReadReports);
			// A background thread does not keep the process alive after the window closes.
			thread.IsBackground = true;
			thread.Start();
		}

		/*!
			@brief Writes the 65-byte output report as given; byte 0 is the report id
		*/
		public void SendData(byte[] data)
		{
			writer.Write(data, 0, data.Length);
			writer.Flush();
			if (DataSend != null)
				DataSend(this, new DataSendEventArgs(data));
		}

		private void ReadReports()
		{
			try
			{
				while (true)
				{
					byte[] data = new byte[65];
					// Index 0 stays 0 as the report id. A read may return fewer bytes than asked
					// for, so this loops until bytes 1 to 64 are filled.
					for (int n = 1; n < data.Length; )
					{
						int read = reader.Read(data, n, data.Length - n);
						// At end of stream the thread ends without raising an event for the
						// partial report.
						if (read <= 0)
							return;
						n += read;
					}
					if (DataRecieved != null)
						DataRecieved(this, new DataRecievedEventArgs(data));
				}
			}
			catch (IOException)
			{
				// The device is gone or closed: the thread ends.
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void Close()
		{
			reader.Close();
			writer.Close();
		}
	}
}
