// Device stand-in: plays the board's PIC serial bootloader on a pseudo-terminal, so that the
// updater can be run and tested on Linux without the board. It links the pty's slave side at a
// /dev name that SerialPort.GetPortNames() lists (default /dev/ttyS_COM7; needs root), speaks the
// framing of pic_bootloader's SendPacket and GetPacket, answers the device reads from the values
// on its command line, answers every other packet with its command byte, and prints one line for
// each packet it receives. Run with the program preloading bin/libptyserial.so (see README).
//
//   mono bin/DeviceStandIn.exe <device code> <hardware version> <type> <firmware version> [link]
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MelmeVo
{
	class DeviceStandIn
	{
		const byte STX = 0x55;
		const byte ETX = 0x04;
		const byte DLE = 0x05;
		const int O_RDWR = 2;
		const int O_NOCTTY = 0x100;

		[DllImport("libc")] static extern int posix_openpt(int flags);
		[DllImport("libc")] static extern int grantpt(int fd);
		[DllImport("libc")] static extern int unlockpt(int fd);
		[DllImport("libc")] static extern IntPtr ptsname(int fd);
		[DllImport("libc")] static extern int open(string path, int flags);
		[DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
		[DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
		[DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
		[DllImport("libc")] static extern void cfmakeraw(byte[] termios);
		[DllImport("libc")] static extern int symlink(string target, string link);
		[DllImport("libc")] static extern int unlink(string path);

		static ushort deviceCode;
		static byte hwVer, major, minor;
		static byte[] type = new byte[16], version = new byte[8];

		static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: DeviceStandIn.exe <device code> <hardware version> <type> <firmware version> [link]");
				return 2;
			}
			deviceCode = Convert.ToUInt16(args[0], args[0].StartsWith("0x") ? 16 : 10);
			hwVer = byte.Parse(args[1]);
			Encoding.ASCII.GetBytes(args[2], 0, Math.Min(args[2].Length, 16), type, 0);
			Encoding.ASCII.GetBytes(args[3], 0, Math.Min(args[3].Length, 8), version, 0);
			string[] parts = args[3].Split('.');
			byte.TryParse(parts[0], out major);
			if (parts.Length > 1)
				byte.TryParse(parts[1], out minor);
			string link = args.Length > 4 ? args[4] : "/dev/ttyS_COM7";

			int master = posix_openpt(O_RDWR | O_NOCTTY);
			if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			{
				Console.Error.WriteLine("cannot open a pseudo-terminal");
				return 1;
			}
			string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
			// The slave stays open here, so that the program can close and open the port again.
			int slave = open(slaveName, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(slave, termios);
			cfmakeraw(termios);
			tcsetattr(slave, 0, termios);
			unlink(link);
			if (symlink(slaveName, link) != 0)
			{
				Console.Error.WriteLine("cannot link " + link + " (run as root)");
				return 1;
			}
			Console.CancelKeyPress += delegate { unlink(link); };
			Console.WriteLine("port " + link + " -> " + slaveName);

			List<byte> frame = new List<byte>();
			int stxCount = 0;
			bool inFrame = false, escaped = false;
			byte[] buf = new byte[512];
			while (true)
			{
				int count = (int)read(master, buf, (IntPtr)buf.Length);
				if (count <= 0)
					break;
				for (int i = 0; i < count; i++)
				{
					byte b = buf[i];
					if (!inFrame)
					{
						stxCount = b == STX ? stxCount + 1 : 0;
						if (stxCount == 2)
						{
							inFrame = true;
							frame.Clear();
						}
					}
					else if (escaped)
					{
						frame.Add(b);
						escaped = false;
					}
					else if (b == DLE)
						escaped = true;
					else if (b == STX)
					{
						// An unescaped STX restarts the frame, as GetPacket does.
						inFrame = false;
						stxCount = 1;
					}
					else if (b == ETX)
					{
						inFrame = false;
						stxCount = 0;
						Receive(master, frame);
					}
					else
						frame.Add(b);
				}
			}
			return 0;
		}

		static void Receive(int master, List<byte> frame)
		{
			byte sum = 0;
			foreach (byte b in frame)
				sum += b;
			// A frame is at least a command byte and the checksum; a wrong checksum gets no answer.
			if (frame.Count < 2 || sum != 0)
				return;
			frame.RemoveAt(frame.Count - 1);
			Console.WriteLine(BitConverter.ToString(frame.ToArray()));

			byte command = frame[0];
			List<byte> reply = new List<byte> { command };
			switch (command)
			{
				case 0x12:
					reply.AddRange(new byte[] { frame[1], (byte)(deviceCode >> 8), (byte)deviceCode });
					break;
				case 0x14:
					reply.AddRange(new byte[] { frame[1], hwVer });
					break;
				case 0x17:
					reply.Add(frame[1]);
					reply.AddRange(type);
					break;
				case 0x15:
					reply.Add(frame[1]);
					reply.AddRange(version);
					break;
				case 0x00:
					reply.AddRange(new byte[] { frame[1], minor, major });
					break;
			}
			Send(master, reply);
		}

		static void Send(int master, List<byte> payload)
		{
			byte sum = 0;
			foreach (byte b in payload)
				sum += b;
			payload.Add((byte)(-sum));
			List<byte> data = new List<byte> { STX, STX };
			foreach (byte b in payload)
			{
				if (b == STX || b == ETX || b == DLE)
					data.Add(DLE);
				data.Add(b);
			}
			data.Add(ETX);
			write(master, data.ToArray(), (IntPtr)data.Count);
		}
	}
}
