namespace UsbLibrary
{
	using System;
	using System.IO;
	using System.Windows.Forms;

	/*!
		@brief The HID device with VendorId and ProductId, found through Linux hidraw under the
		HID_ROOT setting ("/" when unset): <root>/sys/class/hidraw/<name>/device/uevent names
		the ids, <root>/dev/<name> is the node
	*/
	public class UsbHidPort
	{
		/// <summary>
		/// Windows device-change values. The watcher below calls ParseMessages with them, so both
		/// routes take the same path.
		/// </summary>
		const int WM_DEVICECHANGE = 0x0219;
		const int DBT_DEVICEARRIVAL = 0x8000;
		const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

		FileSystemWatcher watcher;

		public int VendorId;
		public int ProductId;
		/// <summary>
		/// The open device, null while it is absent.
		/// </summary>
		public SpecifiedDevice SpecifiedDevice;
		public event EventHandler OnSpecifiedDeviceArrived;
		public event EventHandler OnSpecifiedDeviceRemoved;
		public event EventHandler OnDeviceArrived;
		public event EventHandler OnDeviceRemoved;
		public event EventHandler OnDataSend;
		/// <summary>
		/// Raised on the device's reading thread.
		/// </summary>
		public event DataRecievedEventHandler OnDataRecieved;

		private static string Root
		{
			get { return Environment.GetEnvironmentVariable("HID_ROOT") ?? "/"; }
		}

		/*!
			@brief Watches <root>/dev for hidraw nodes coming and going, handed to ParseMessages on
			the window's thread, then looks for the device once
		*/
		public void RegisterHandle(IntPtr handle)
		{
			string dev = Path.Combine(Root, "dev");
			// Without <root>/dev nothing is watched, and the device is only looked for by the
			// single check below.
			if (Directory.Exists(dev))
			{
				watcher = new FileSystemWatcher(dev, "hidraw*");
				// Raises the watcher's events on the window's thread instead of a pool thread, so
				// the open and close and the port's events happen there.
				watcher.SynchronizingObject = Control.FromHandle(handle);
				watcher.Created += delegate { ParseMessages(WM_DEVICECHANGE, (IntPtr)DBT_DEVICEARRIVAL); };
				watcher.Deleted += delegate { ParseMessages(WM_DEVICECHANGE, (IntPtr)DBT_DEVICEREMOVECOMPLETE); };
				watcher.EnableRaisingEvents = true;
			}
			CheckDevicePresent();
		}

		public void ParseMessages(int msg, IntPtr wParam)
		{
			if (msg != WM_DEVICECHANGE)
				return;
			if (wParam.ToInt32() == DBT_DEVICEARRIVAL && OnDeviceArrived != null)
				OnDeviceArrived(this, EventArgs.Empty);
			else if (wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE && OnDeviceRemoved != null)
				OnDeviceRemoved(this, EventArgs.Empty);
			// This runs for any hidraw node that comes or goes, including other devices. It alone
			// opens or closes ours, and OnDeviceArrived and OnDeviceRemoved fire for any node.
			CheckDevicePresent();
		}

		/*!
			@brief Opens the device when it is present and not open; closes it when it is open and gone
		*/
		public void CheckDevicePresent()
		{
			string node = FindDevice();
			// Only one device is held. Another match while one is open is ignored.
			if (node != null && SpecifiedDevice == null)
			{
				SpecifiedDevice = new SpecifiedDevice(node);
				SpecifiedDevice.DataRecieved += delegate(object sender, DataRecievedEventArgs args)
				{
					if (OnDataRecieved != null)
						OnDataRecieved(sender, args);
				};
				SpecifiedDevice.DataSend += delegate(object sender, DataSendEventArgs args)
				{
					if (OnDataSend != null)
						OnDataSend(sender, args);
				};
				if (OnSpecifiedDeviceArrived != null)
					OnSpecifiedDeviceArrived(this, EventArgs.Empty);
			}
			else if (node == null && SpecifiedDevice != null)
			{
				// Closing the streams makes the reading thread's blocked read fail, and that
				// thread then ends.
				SpecifiedDevice.Close();
				SpecifiedDevice = null;
				if (OnSpecifiedDeviceRemoved != null)
					OnSpecifiedDeviceRemoved(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The node of the first hidraw device whose HID_ID (bus:vendor:product) matches, or null.
		/// </summary>
		private string FindDevice()
		{
			string sys = Path.Combine(Root, "sys/class/hidraw");
			if (!Directory.Exists(sys))
				return null;
			// For example, VendorId 0x1234 and ProductId 1 give ":00001234:00000001". It is
			// compared with the end of "HID_ID=0003:00001234:00000001" ignoring case, so the bus
			// part is not checked.
			string ids = String.Format(":{0:X8}:{1:X8}", VendorId, ProductId);
			// "First" means first in the order the directories are listed.
			foreach (string dir in Directory.GetDirectories(sys))
			{
				string node = Path.Combine(Root, "dev/" + Path.GetFileName(dir));
				string uevent = Path.Combine(dir, "device/uevent");
				// Skips an entry whose node or uevent does not exist (yet).
				if (!File.Exists(node) || !File.Exists(uevent))
					continue;
				foreach (string line in File.ReadAllLines(uevent))
				{
					if (line.StartsWith("HID_ID=") && line.EndsWith(ids, StringComparison.OrdinalIgnoreCase))
						return node;
				}
			}
			return null;
		}
	}
}
