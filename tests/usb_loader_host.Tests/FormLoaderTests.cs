/*
 * Runs a real FormLoader window on its own STA thread against a temporary directory used as
 * HID_ROOT, with a Python script started as the device and killed to unplug it. Each test calls
 * Run, which sets HID_ROOT, shows the form, waits for its FileLoaded field, then runs the test
 * body on that same thread and rethrows any exception on the test thread. A WinForms timer closes
 * message boxes and records their texts, and textBox1 changes feed texts. Private form fields are
 * read by reflection through Field, and Dispose kills any running script and deletes the
 * directory.
 */
namespace usb_loader_host.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.ExceptionServices;
	using System.Threading;
	using System.Windows.Forms;
	using Xunit;

	/// <summary>
	/// Drives the real FormLoader on its own thread, with the device stand-in on a temporary HID_ROOT.
	/// </summary>
	public partial class FormLoaderTests : IDisposable
	{
		/// <summary>
		/// A new random directory per instance, and xUnit makes one instance per test, so tests
		/// never share a tree.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		FormLoader form;
		/// <summary>
		/// What textBox1 showed, and the texts of the message boxes, each closed when found.
		/// </summary>
		readonly List<string> texts = new List<string>(), boxes = new List<string>();
		Process device;

		public FormLoaderTests()
		{
			// UsbHidPort.RegisterHandle only watches <root>/dev when it already exists, so it is
			// created here, before any form is made.
			Directory.CreateDirectory(Path.Combine(root, "dev"));
		}

		public void Dispose()
		{
			// Ends the script before its directory is deleted; Unplug returns at once when nothing
			// was plugged in.
			Unplug();
			Directory.Delete(root, true);
		}

		void PlugIn([CallerFilePath] string here = "")
		{
			// CallerFilePath supplies this source file's compile-time path, so the script is found
			// relative to the sources and not to the build output.
			string stub = Path.Combine(Path.GetDirectoryName(here), "../../stubs/hid_device.py");
			ProcessStartInfo start = new ProcessStartInfo("python3", stub + " " + root);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			device = Process.Start(start);
			// Blocks until the script prints its first line; the line's content is ignored.
			device.StandardOutput.ReadLine();
		}

		void Unplug()
		{
			if (device == null)
				return;
			// Sends SIGTERM through kill, then waits for the script itself, so it has ended before
			// the test goes on.
			Process.Start("kill", "-TERM " + device.Id).WaitForExit();
			device.WaitForExit();
			device = null;
		}

		/// <summary>
		/// Makes and shows the form with HID_ROOT set, then runs body on the form's thread.
		/// </summary>
		void Run(Action body)
		{
			// Set before the form is made; UsbHidPort reads HID_ROOT anew on every lookup.
			Environment.SetEnvironmentVariable("HID_ROOT", root);
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				form = new FormLoader();
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
				try
				{
					// Hooked before Show, so messages written during loading are recorded too.
					Field<TextBox>("textBox1").TextChanged += (sender, e) => texts.Add(((TextBox)sender).Text);
					timer.Interval = 20;
					// A modal message box runs its own message loop, in which this timer still
					// fires and closes it; otherwise the body would block.
					timer.Tick += CloseBoxes;
					timer.Start();
					form.Show();
					Until(() => Field<bool>("FileLoaded"), "the image");
					body();
				}
				catch (Exception e)
				{
					error = e;
				}
				// Both run after success or failure, so the thread always ends and Join returns.
				timer.Dispose();
				form.Dispose();
			});
			// WinForms controls need a single-threaded apartment.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			// ExceptionDispatchInfo keeps the assertion's original stack trace.
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		void CloseBoxes(object sender, EventArgs e)
		{
			// Copied first because closing a form changes Application.OpenForms.
			foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
			{
				if (box.Visible && box.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
				{
					// The box's text is read from its private msgbox_text field before it is
					// closed.
					boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					box.Close();
				}
			}
		}

		/// <summary>
		/// Pumps the form's messages until done holds.
		/// </summary>
		static void Until(Func<bool> done, string what)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.ElapsedMilliseconds < 20000, "timed out waiting for " + what);
				// DoEvents lets the watcher's events, marshalled to this thread through
				// SynchronizingObject, and the box-closing timer run while waiting.
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		T Field<T>(string name)
		{
			return (T)typeof(FormLoader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		string Label
		{
			get { return Field<Label>("lb_verson").Text; }
		}

		[Fact]
		public void StartLoadsTheAppImage()
		{
			Run(() =>
			{
				Assert.Equal("file length:2608", Label);
				Assert.True(Field<Button>("DownLoad").Enabled);
			});
		}

		[Fact]
		public void DevicePluggedInLaterIsFound()
		{
			Run(() =>
			{
				PlugIn();
				Until(() => Label == "Boot Version:1.4", "the boot version");
				// Arrival is reported before the device is confirmed, in that order.
				Assert.Equal(new[] { "Found a Device", "My device was found" }, texts.Take(2));
			});
		}

		[Fact]
		public void UnplugIsNoticed()
		{
			PlugIn();
			Run(() =>
			{
				Until(() => texts.Contains("My device was found"), "the device");
				Unplug();
				Until(() => texts.Contains("My device was removed"), "the removal");
				// The text just before the last one must be the removal notice.
				Assert.Equal("Device was removed", texts[texts.Count - 2]);
			});
		}

		[Fact]
		public void UpdateWritesTheImageToTheDevice()
		{
			PlugIn();
			Run(() =>
			{
				Until(() => Label == "Boot Version:1.4", "the device");
				Field<Button>("DownLoad").PerformClick();
				Until(() => boxes.Count > 0, "the end of the update");
				Assert.Equal(new[] { "Upgrade Complete" }, boxes);
				Assert.Equal(100, Field<ProgressBar>("progressBar1").Value);
				int size = Field<int>("max_add");
				string flash = Path.Combine(root, "flash.bin");
				// flash.bin grows as the script writes it, so the test waits until its length
				// equals max_add.
				Until(() => File.Exists(flash) && new FileInfo(flash).Length == size, "the flash image");
				Assert.Equal(Field<byte[]>("BinBuffer").Take(size), File.ReadAllBytes(flash));
			});
		}

		[Fact]
		public void UpdateWithoutDeviceSaysNotFound()
		{
			Run(() =>
			{
				Field<Button>("DownLoad").PerformClick();
				Until(() => boxes.Count > 0, "a message");
				Assert.Equal(new[] { "Not Found a Device！" }, boxes);
			});
		}
	}
}
