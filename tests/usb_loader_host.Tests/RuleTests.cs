/*
 * Tests the form's image conversion, its checks of device replies and its update timer by calling
 * private methods and setting private fields through reflection, all inside Run on the form's
 * thread. Hex builds a minimal Intel HEX text: an extended linear address record with the upper 16
 * bits, one data record holding 0xAB at the lower 16 bits, then the end-of-file record. The last
 * test writes sysfs-like entries for other ids and checks that UsbHidPort opens none of them.
 */
namespace usb_loader_host.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using UsbLibrary;
	using Xunit;

	/// <summary>
	/// The image files, the checks of the device's replies, and the library's device matching.
	/// </summary>
	public partial class FormLoaderTests
	{
		object Call(string name, params object[] args)
		{
			return typeof(FormLoader).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		void Set(string name, object value)
		{
			FieldInfo field = typeof(FormLoader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
			// Enum fields such as request are given by member name and parsed, e.g.
			// "start_vector".
			field.SetValue(form, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, (string)value) : value);
		}

		/// <summary>
		/// One data byte 0xAB at address.
		/// </summary>
		static string Hex(int address)
		{
			// Hex(0x08004000) gives ":020000040800" + "00", then ":01400000AB00", then
			// ":00000001FF".
			return String.Format(":02000004{0:X4}00\n:01{1:X4}00AB00\n:00000001FF\n", address >> 16, address & 0xFFFF);
		}

		[Fact]
		public void BootAndAppButtonsSwapTheImages()
		{
			Run(() =>
			{
				// The handlers are called directly with a null sender; the buttons' Enabled states
				// show which image is loaded.
				Call("btn_boot_Click", null, EventArgs.Empty);
				Assert.Equal("file length:1504", Label);
				Assert.True(Field<Button>("btn_app").Enabled);
				Assert.False(Field<Button>("btn_boot").Enabled);
				Call("btn_app_Click", null, EventArgs.Empty);
				Assert.Equal("file length:2608", Label);
				Assert.True(Field<Button>("btn_boot").Enabled);
				Assert.False(Field<Button>("btn_app").Enabled);
			});
		}

		[Fact]
		public void ConvertToBinRefusesBadImages()
		{
			Run(() =>
			{
				// A stray leading character, an address one byte below 0x08004000, and a byte at
				// 110*1024-1 past it are each refused with their own box.
				foreach (string[] image in new[]
				{
					new[] { "x" + Hex(0x08004000), "Err hex" },
					new[] { Hex(0x08003FFF), "Not STM32 Hex File" },
					new[] { Hex(0x08004000 + 110 * 1024 - 1), "hex length Err!" },
				})
				{
					boxes.Clear();
					Call("ConvertToBin", image[0]);
					Assert.Equal(new[] { image[1] }, boxes);
					// A refused image leaves FileLoaded false.
					Assert.False(Field<bool>("FileLoaded"));
				}
			});
		}

		[Fact]
		public void ConvertToBinPlacesDataAndRoundsUpToWholeBlocks()
		{
			Run(() =>
			{
				// A byte at offset 27151 gives length 27152; max_add 27648 is 27 blocks of 1024,
				// and 2048 bytes give 3072, so even an exact multiple gets one more block.
				byte[] bin = (byte[])Call("ConvertToBin", Hex(0x08004000 + 27151));
				Assert.Equal("file length:27152", Label);
				Assert.Equal(27648, Field<int>("max_add"));
				// Bytes not in the hex stay 0xFF around the one data byte.
				Assert.Equal(new byte[] { 0xFF, 0xAB, 0xFF }, bin.Skip(27150).Take(3));
				Call("ConvertToBin", Hex(0x08004000 + 2047));
				Assert.Equal(3072, Field<int>("max_add"));
				Assert.Empty(boxes);
			});
		}

		[Fact]
		public void RepliesAreChecked()
		{
			Run(() =>
			{
				byte[] inPacket = Field<byte[]>("inPacket"), outPacket = Field<byte[]>("outPacket");
				Func<string, bool> check = name => (bool)Call(name);
				// Byte 2 is the boot version (14 shows as 1.4); 11 and 14 are accepted, 12 is not,
				// and bytes 3 to 5 must all be 0x55.
				new byte[] { 0, 0, 14, 0x55, 0x55, 0x55 }.CopyTo(inPacket, 0);
				Assert.True(check("checkDeviceInformationACK"));
				Assert.Equal("Boot Version:1.4", Label);
				inPacket[2] = 11;
				Assert.True(check("checkDeviceInformationACK"));
				inPacket[2] = 12;
				Assert.False(check("checkDeviceInformationACK"));
				inPacket[2] = 14;
				inPacket[5] = 0x54;
				Assert.False(check("checkDeviceInformationACK"));

				// checkStartAck compares the reply with the request at least through byte 32.
				for (int i = 0; i < 33; i++)
					outPacket[i] = inPacket[i] = (byte)i;
				Assert.True(check("checkStartAck"));
				inPacket[32] = 0;
				Assert.False(check("checkStartAck"));
				// checkVectorACK needs byte 8 set to 1 and rejects a changed byte 7.
				inPacket[8] = 1;
				Assert.True(check("checkVectorACK"));
				inPacket[8] = 0;
				Assert.False(check("checkVectorACK"));
				inPacket[8] = 1;
				inPacket[7] = 0;
				Assert.False(check("checkVectorACK"));

				// checkResultACK needs command byte 4 with status 1.
				inPacket[1] = 4;
				inPacket[2] = 1;
				Assert.True(check("checkResultACK"));
				inPacket[2] = 0;
				Assert.False(check("checkResultACK"));
				inPacket[1] = 5;
				inPacket[2] = 1;
				Assert.False(check("checkResultACK"));
			});
		}

		/// <summary>
		/// Puts the update's state machine where it waits for the answer to request.
		/// </summary>
		void Waiting(string request, bool answered)
		{
			boxes.Clear();
			Set("start_update", 300);
			Set("request", request);
			Set("waitAck", true);
			Set("timerCounter", 0);
			Set("dataReceived", answered);
			Set("downLoadFail", false);
		}

		[Fact]
		public void UnansweredOrWrongRepliesEndTheUpdate()
		{
			Run(() =>
			{
				foreach (string[] request in new[]
				{
					new[] { "start_updata", "start updata err" },
					new[] { "start_vector", "start vector err" },
					new[] { "get_result", "get result err" },
				})
				{
					Waiting(request[0], false);
					// Nineteen unanswered ticks pass silently; the twentieth reports the error
					// with suffix 1 and marks the update failed.
					for (int tick = 1; tick < 20; tick++)
						Call("timer1_Tick", null, EventArgs.Empty);
					Assert.Empty(boxes);
					Call("timer1_Tick", null, EventArgs.Empty);
					Assert.Equal(new[] { request[1] + "1" }, boxes);
					Assert.True(Field<bool>("downLoadFail"));

					// An answer whose byte 1 is 0xEE is treated as wrong and reported at once with
					// suffix 2.
					Field<byte[]>("inPacket")[1] = 0xEE;
					Waiting(request[0], true);
					Call("timer1_Tick", null, EventArgs.Empty);
					Assert.Equal(new[] { request[1] + "2" }, boxes);
				}

				// An unaccepted boot version (12) stops timer1 and fails the update.
				new byte[] { 0, 0, 12, 0x55, 0x55, 0x55 }.CopyTo(Field<byte[]>("inPacket"), 0);
				Waiting("get_information", true);
				Field<Timer>("timer1").Enabled = true;
				Call("timer1_Tick", null, EventArgs.Empty);
				Assert.False(Field<Timer>("timer1").Enabled);
				Assert.True(Field<bool>("downLoadFail"));
			});
		}

		[Fact]
		public void OtherDevicesAreNotTaken()
		{
			Run(() =>
			{
				foreach (string id in new[] { "00001234:00000001", "00000000:00000002" })
				{
					// Cleared so the wait below needs a new arrival message.
					Field<TextBox>("textBox1").Text = "";
					// id[7] is the last vendor digit, giving hidraw4 and then hidraw0.
					string name = "hidraw" + id[7];
					Directory.CreateDirectory(Path.Combine(root, "sys/class/hidraw/" + name + "/device"));
					File.WriteAllText(Path.Combine(root, "sys/class/hidraw/" + name + "/device/uevent"), "HID_ID=0003:" + id + "\n");
					// Creating the node fires the watcher, so an arrival is announced while the
					// ids still do not match.
					File.WriteAllText(Path.Combine(root, "dev/" + name), "");
					Until(() => texts.Contains("Found a Device"), "the arrival");
					Assert.Null(Field<UsbHidPort>("usb").SpecifiedDevice);
					Assert.False(Field<bool>("DeviceFounded"));
				}
			});
		}
	}
}
