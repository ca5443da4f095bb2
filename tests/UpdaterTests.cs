using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace MelmeVo.Tests
{
	/// <summary>
	/// The device stand-in (stubs/DeviceStandIn.cs) run at a /dev link of its own; collects the
	/// packets it prints as received.
	/// </summary>
	class StandIn : IDisposable
	{
		static int nextPort = 70;
		public readonly string Port = "/dev/ttyS_COM" + nextPort++;
		readonly Process process;
		/// <summary>
		/// Filled by the reader thread and read by the test thread, so every access holds its lock.
		/// </summary>
		readonly List<string> received = new List<string>();

		public StandIn(string code, int hwVer, string type, string version)
		{
			process = Process.Start(new ProcessStartInfo("mono", string.Format(
				"\"{0}\" {1} {2} \"{3}\" \"{4}\" {5}", Path.Combine(UpdaterTests.Bin, "DeviceStandIn.exe"),
				code, hwVer, type, version, Port)) { UseShellExecute = false, RedirectStandardOutput = true });
			StringAssert.StartsWith("port " + Port, process.StandardOutput.ReadLine());
			// Background, so a thread still blocked on the pipe cannot keep the test process
			// alive.
			new Thread(delegate()
			{
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null)
					lock (received) received.Add(line);
			}) { IsBackground = true }.Start();
		}

		public int Count { get { lock (received) return received.Count; } }

		public List<string> Received(int from, int count)
		{
			// Polls up to 100 times at 50 ms, about five seconds, for from + count lines to
			// arrive. After that it returns whatever came, so a missing packet makes the
			// comparison fail instead of waiting forever.
			for (int wait = 0; Count < from + count && wait < 100; wait++)
				Thread.Sleep(50);
			lock (received) return received.GetRange(from, Math.Min(count, received.Count - from));
		}

		public void Signal(string name)
		{
			Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			File.Delete(Port);
		}
	}

	[TestFixture]
	public class UpdaterTests
	{
		/// <summary>
		/// The directory holding the program's assembly, where DeviceStandIn.exe is expected too.
		/// </summary>
		public static readonly string Bin = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
		MainForm form;
		List<string> files = new List<string>();

		[SetUp]
		public void OpenMainWindow()
		{
			// The program reads its settings file from the working directory, as the README starts it.
			Environment.CurrentDirectory = Path.GetDirectoryName(Bin);
			form = new MainForm();
			form.Show();
			Application.DoEvents();
		}

		[TearDown]
		public void CloseMainWindow()
		{
			form.Close();
			form.Dispose();
			foreach (string file in files)
				File.Delete(file);
		}

		object Get(string name)
		{
			return typeof(MainForm).GetField(name, Members).GetValue(form);
		}

		T Control<T>(string name)
		{
			return (T)Get(name);
		}

		void Click(string handler)
		{
			// Handlers get a null sender, so they must not rely on it. The following DoEvents runs
			// whatever the handler queued on the window.
			typeof(MainForm).GetMethod(handler, Members).Invoke(form, new object[] { null, EventArgs.Empty });
			Application.DoEvents();
		}

		string Text(string label)
		{
			return Control<Label>(label).Text;
		}

		/// <summary>Handles the window's events until done says so or the seconds run out.</summary>
		static void PumpUntil(Func<bool> done, int seconds)
		{
			// About seconds * 100 rounds of 10 ms. It returns on timeout without failing, so
			// callers assert the condition themselves.
			for (int wait = 0; !done() && wait < seconds * 100; wait++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>Waits for the form's timer to list the device's port, chooses it and connects.</summary>
		void Connect(StandIn device)
		{
			ComboBox ports = Control<ComboBox>("tcbPorts");
			// The list is refreshed by the form's timer, not at once, hence the wait of up to
			// three seconds.
			PumpUntil(() => ports.Items.Contains(device.Port), 3);
			CollectionAssert.Contains(ports.Items, device.Port);
			ports.SelectedItem = device.Port;
			Click("BtnConnectClick");
		}

		/// <summary>Presses the default button of each dialog opened over the window, until disposed.</summary>
		IDisposable AnswerDialogs()
		{
			// A Windows Forms timer ticks on the window's thread, including inside a dialog's own
			// modal loop. This is what lets it press the button of a dialog that blocks the
			// handler being clicked. Disposing it stops the ticks.
			System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
			closer.Tick += delegate
			{
				// The most recently opened form is taken as the dialog. The main window itself is
				// never clicked.
				Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
				if (dialog != form)
					dialog.AcceptButton.PerformClick();
			};
			closer.Start();
			return closer;
		}

		/// <summary>
		/// BtnOpenClick with the file name given in its dialog, whose Open button is then pressed.
		/// </summary>
		void Choose(string file)
		{
			Control<OpenFileDialog>("openFileDialog1").FileName = file;
			using (AnswerDialogs())
				Click("BtnOpenClick");
		}

		/// <summary>
		/// Writes an update file: the 256-byte header encoded as ReadHeader decodes it, then body.
		/// </summary>
		string UpdateFile(string type, string version, byte hwVer, ushort code, byte[] body)
		{
			byte[] plain = new byte[256];
			// The header byte positions that each character of the type and the version is written
			// to.
			int[] typeAt = { 154, 96, 100, 215, 240, 244, 211, 112, 13, 56, 26, 206, 113, 70, 223, 120 };
			int[] versionAt = { 196, 71, 145, 55, 199, 20, 32, 214 };
			// Short names are padded with spaces. For example, "TESTDEV" fills the first 7 type
			// positions and spaces fill the other 9.
			for (int i = 0; i < 16; i++)
				plain[typeAt[i]] = (byte)(i < type.Length ? type[i] : ' ');
			for (int i = 0; i < 8; i++)
				plain[versionAt[i]] = (byte)(i < version.Length ? version[i] : ' ');
			plain[239] = hwVer;
			// The code is split low byte then high, so 0x1234 puts 0x34 at 141 and 0x12 at 194.
			plain[141] = (byte)code;
			plain[194] = (byte)(code >> 8);

			byte[] shuffle = (byte[])Get("shuffle_arr");
			byte[] data = new byte[256 + body.Length];
			// Each header byte is raised by its own index, modulo 256, and moved to the place
			// shuffle_arr gives. For example, hwVer 2 at 239 is stored as 241 at shuffle[239]. The
			// table is read from the form, so the file matches whatever ReadHeader undoes.
			for (int i = 0; i < 256; i++)
				data[shuffle[i]] = (byte)(plain[i] + i);
			body.CopyTo(data, 256);
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vzh");
			File.WriteAllBytes(file, data);
			files.Add(file);
			return file;
		}

		/// <summary>Each packet as a 2-byte little-endian length and its bytes, then a length of 0.</summary>
		static byte[] Packets(params byte[][] packets)
		{
			List<byte> body = new List<byte>();
			foreach (byte[] packet in packets)
			{
				// For example, the first Firmware packet gives 05 00 followed by its 5 bytes.
				body.AddRange(BitConverter.GetBytes((ushort)packet.Length));
				body.AddRange(packet);
			}
			body.AddRange(new byte[2]);
			return body.ToArray();
		}

		static readonly byte[][] Firmware =
		{
			new byte[] { 0x03, 0x04, 0x00, 0x04, 0x00 },
			new byte[] { 0x02, 0x08, 0x00, 0x04, 0x00, 0x55, 0x05, 0x04, 0xAA, 0x01, 0x02, 0x03, 0x04 },
			new byte[] { 0x08 },
		};

		/// <summary>Runs UpdatePic as bwUpdatePic does, with a worker that reports progress.</summary>
		bool Update(out int lastProgress)
		{
			BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
			// The parameter types pick out the UpdatePic overload taking a worker and its event
			// arguments.
			MethodInfo updatePic = typeof(MainForm).GetMethod("UpdatePic", Members, null,
				new Type[] { typeof(BackgroundWorker), typeof(DoWorkEventArgs) }, null);
			int progress = -1;
			RunWorkerCompletedEventArgs done = null;
			worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = updatePic.Invoke(form, new object[] { worker, e }); };
			// Progress and completion events reach this thread only through the window's message
			// loop, which is why the wait below pumps events.
			worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { progress = e.ProgressPercentage; };
			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { done = e; };
			worker.RunWorkerAsync();
			PumpUntil(() => done != null, 30);
			Assert.IsNotNull(done, "the update did not end");
			// An exception thrown inside UpdatePic would arrive here as Error.
			Assert.IsNull(done.Error);
			lastProgress = progress;
			return (bool)done.Result;
		}

		[Test]
		public void MainWindowOpensWithIconAndListsPorts()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				// A new window, so that its load finds the stand-in's port.
				form.Close();
				form = new MainForm();
				form.Show();
				Assert.IsNotNull(form.Icon);
				Assert.AreEqual("Шаг 1", Control<GroupBox>("step2").Text);
				Assert.AreEqual("Шаг 2", Control<GroupBox>("step1").Text);
				ComboBox ports = Control<ComboBox>("tcbPorts");
				CollectionAssert.Contains(ports.Items, device.Port);
				// The list must match the system's port names exactly, in the same order.
				CollectionAssert.AreEqual(SerialPort.GetPortNames(), ports.Items);
			}
		}

		[Test]
		public void ConnectShowsDeviceAndDisconnectRestoresFirstState()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				// The second round checks that a disconnect leaves the window able to connect
				// again.
				for (int round = 0; round < 2; round++)
				{
					Connect(device);
					Assert.AreEqual("Устройство: TESTDEV v1.05", Text("lblStep2Res"));
					Assert.IsTrue(Control<Button>("btnOpen").Enabled);
					Assert.IsTrue(Control<Button>("btnDisconnect").Visible);
					Assert.IsFalse(Control<Button>("btnConnect").Enabled);

					// The bootloader opens its port again when it connects after closing it.
					object bootloader = Get("p");
					bootloader.GetType().GetMethod("Close").Invoke(bootloader, null);
					Assert.AreEqual(14, bootloader.GetType().GetMethod("Connect").Invoke(bootloader, null));

					Click("BtnDisconnectClick");
					Assert.AreEqual("", Text("lblStep2Res"));
					Assert.IsFalse(Control<Button>("btnOpen").Enabled);
					Assert.IsFalse(Control<Button>("btnDisconnect").Visible);
					Assert.IsTrue(Control<Button>("btnConnect").Enabled);
					Assert.IsTrue(Control<ComboBox>("tcbPorts").Enabled);
				}
			}
		}

		[Test]
		public void FramingBytesInDeviceValuesCrossTheLineIntact()
		{
			// 0x55 is STX ('U'), 0x04 ETX and 0x05 DLE.
			using (StandIn device = new StandIn("0x5504", 5, "U\u0004U\u0005", "\u0005.U"))
			{
				Connect(device);
				Assert.AreEqual("Устройство: U\u0004U\u0005 v\u0005.U", Text("lblStep2Res"));
				MainForm._FILE_HEADER read = (MainForm._FILE_HEADER)Get("header_device");
				Assert.AreEqual(0x5504, read.device_code);
				Assert.AreEqual(5, read.hw_ver);
			}
		}

		[Test]
		public void PortWhereNothingAnswersFailsToConnect()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				// Stopped before connecting, so the port opens but no reply ever comes.
				device.Signal("STOP");
				Connect(device);
				Assert.AreEqual("Не удалось соединиться", Text("lblStep2Res"));
				Assert.IsFalse(Control<Button>("btnOpen").Enabled);
			}
		}

		[Test]
		public void ChoosingAFileForTheDeviceShowsItAndAllowsTheUpdate()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				Connect(device);
				Choose(UpdateFile("TESTDEV", "1.06", 2, 0x1234, Packets(Firmware)));
				Assert.AreEqual("Файл импортирован.", Text("lblStep1Res"));
				Assert.AreEqual("Устройство: TESTDEV v1.06", Text("lblDev"));
				Assert.IsTrue(Control<Button>("btnUpdate").Enabled);
				Assert.AreEqual("", Text("lblError"));

				// A damaged file chosen next takes the update back.
				Choose(UpdateFile("TESTDEV", "1.06", 2, 0x1234, Packets(new byte[271])));
				Assert.AreEqual("Файл поврежден.", Text("lblStep1Res"));
				Assert.IsFalse(Control<Button>("btnUpdate").Enabled);
			}
		}

		[Test]
		public void DamagedFilesAreRefused()
		{
			byte[] whole = Packets(Firmware);
			// The first two packets need 2 + 5 + 2 + 13 = 22 bytes, so a cut at 10 leaves just one
			// of the second packet's bytes. The unterminated body lacks only the closing zero
			// length.
			byte[] cut = new byte[10], unterminated = new byte[whole.Length - 2];
			Array.Copy(whole, cut, cut.Length);
			Array.Copy(whole, unterminated, unterminated.Length);
			byte[] oversized = Packets(new byte[271]);
			foreach (byte[] body in new byte[][] { cut, unterminated, oversized })
			{
				Choose(UpdateFile("TESTDEV", "1.06", 2, 0x1234, body));
				Assert.AreEqual("Файл поврежден.", Text("lblStep1Res"));
				Assert.AreEqual("", Text("lblDev"));
			}
		}

		[Test]
		public void FileForAnotherDeviceKeepsTheUpdateDisabled()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				Connect(device);
				// Each file below differs from the connected device in one field only: device
				// code, then type, then hardware version.
				Choose(UpdateFile("TESTDEV", "1.06", 2, 0x4321, Packets(Firmware)));
				Assert.AreEqual("Несоответствие контроллера подключенного устройства", Text("lblError"));
				Assert.IsFalse(Control<Button>("btnUpdate").Enabled);
				Choose(UpdateFile("OTHERDEV", "1.06", 2, 0x1234, Packets(Firmware)));
				Assert.AreEqual("Несоответствие модели подключенного устройства", Text("lblError"));
				Assert.IsFalse(Control<Button>("btnUpdate").Enabled);
				Choose(UpdateFile("TESTDEV", "1.06", 3, 0x1234, Packets(Firmware)));
				Assert.AreEqual("Несоответствие аппаратной версии подключенного устройства", Text("lblError"));
				Assert.IsFalse(Control<Button>("btnUpdate").Enabled);
			}
		}

		[Test]
		public void UpdateWritesTheFilePacketsInOrderAndFailsWhenTheDeviceIsSilent()
		{
			using (StandIn device = new StandIn("0x1234", 2, "TESTDEV", "1.05"))
			{
				Connect(device);
				Choose(UpdateFile("TESTDEV", "1.06", 2, 0x1234, Packets(Firmware)));
				// The connect reads were already printed, so only lines after before count as
				// update packets.
				int before = device.Count, progress;
				Assert.IsTrue(Update(out progress));
				Assert.AreEqual(100, progress);
				List<string> expected = new List<string>();
				foreach (byte[] packet in Firmware)
					expected.Add(BitConverter.ToString(packet));
				CollectionAssert.AreEqual(expected, device.Received(before, expected.Count));
				// Exactly these packets and no more: nothing extra may be written after the end
				// mark.
				Assert.AreEqual(before + expected.Count, device.Count);

				device.Signal("STOP");
				Assert.IsFalse(Update(out progress));

				// While its update runs, the update button pressed again starts nothing more and
				// the same file chosen again is checked as before.
				using (AnswerDialogs())
				{
					Click("BtnUpdateClick");
					Click("BtnUpdateClick");
					// openFileDialog1 still holds the file set by Choose, so the same file is
					// imported again.
					Click("BtnOpenClick");
					Assert.AreEqual("Файл импортирован.", Text("lblStep1Res"));
					PumpUntil(() => Text("lblError") == "Ошибка при обновлении прошивки", 30);
				}
				Assert.AreEqual("Ошибка при обновлении прошивки", Text("lblError"));
			}
		}
	}
}
