/*
 * Delegate signatures for the USB port's data-received and data-sent notifications.
 */
namespace UsbLibrary
{ 
	public delegate void DataRecievedEventHandler(
		object sender,
		DataRecievedEventArgs args
		);

	public delegate void DataSendEventHandler(
		object sender,
		DataSendEventArgs args
		);

}
