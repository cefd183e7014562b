namespace UsbLibrary
{
	using System;

	/*!
		@brief An input report: data[0] is the report id 0, then the device's 64 bytes
	*/
	public class DataRecievedEventArgs : EventArgs
	{
		/// <summary>
		/// The reading thread fills a new 65-byte array for each report, so a handler may keep it.
		/// </summary>
		public byte[] data;

		public DataRecievedEventArgs(byte[] data)
		{
			this.data = data;
		}
	}

	/*!
		@brief An output report that was sent
	*/
	public class DataSendEventArgs : EventArgs
	{
		public byte[] data;

		public DataSendEventArgs(byte[] data)
		{
			this.data = data;
		}
	}
}
