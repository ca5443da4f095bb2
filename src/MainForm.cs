/*
 * Runs a firmware update over a serial port. Connecting through a pic_bootloader reads the
 * device's identity into header_device. Choosing an update file decodes its scrambled 256-byte
 * header into header_struct and reads every packet once without sending anything. CheckReady
 * enables the update button only when both isDevice and isFile are set and the file's device code,
 * type and hardware version match the device. The update runs UpdatePic on bwUpdatePic, which
 * streams the packets to the device and reports percent and elapsed time back to the UI thread,
 * while timer1 keeps refreshing the port list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.ComponentModel;

namespace MelmeVo
{	
	public partial class MainForm : Form
	{
		private const string ERR_NO_COM_PORTS = "Нет доступных COM портов. Проверьте правильность подключения устройства. Повторить поиск устройства.";
		private const string ERR_NO_COM_PORTS_CAP = "Нет доступных COM портов.";
		private const string ERR_WRONG_COM_PORTS = "Неправильный COM порт. Сбой в определении COM порта.";
		private const string ERR_WRONG_COM_PORTS_CAP = "Неправильный COM порт.";
		private const string MSG_BOOTLOADING_END = "Обновление прошивки завершено.";
		
		/// <summary>
		/// Identity fields taken either from an update file header or from the connected device;
		/// the trailing numbers are the byte counts each field takes in the decoded header.
		/// </summary>
		public struct _FILE_HEADER
		{
			public String device_type;	//16
			public String version_str;	//8
			public byte hw_ver;			//1
			public byte protocol;		//1
			public UInt16 device_code;  //2
			public int COM_speed;		//4
		}

		private String com_port = ""; 
		/// <summary>
		/// Port name kept in lowercase and reselected by UpdateCOMs on every refresh; only
		/// TcbPortsSelectedIndexChanged changes it.
		/// </summary>
		private String last_com = "com6";
		/// <summary>
		/// Reset at the start of each UpdatePic call; every elapsed time shown in lblTime is
		/// measured from it.
		/// </summary>
		private DateTime StartTime;		
		/// <summary>
		/// Null until BtnConnectClick creates it; BtnDisconnectClick closes it and sets it back to
		/// null.
		/// </summary>
		private pic_bootloader p;		//Программатор контроллеров Microchip
		
		//Таблица перестановки заголовка (256 байт)
		private byte[] shuffle_arr = new byte[256]
		{
			136, 206,  70,  82, 138,  51,  36,  44,  62, 218, 101,  65,  60,  39, 203,  84,
			165, 169, 124, 245,  49, 216, 166, 205,  91, 194,  41, 251, 191,  56, 109,  13,
			122,  79, 119, 201, 147,  45, 192, 174, 222, 195,  75,  52, 163,   6, 187, 188,
			114, 231,   8,  21, 113, 139,  68, 181, 132, 143, 146, 164, 202, 209, 128, 221,
			 10, 220,  32,  80,  35, 167, 140, 249, 104,  74, 125, 189, 186, 240, 154,  83,
			 99,  63, 214, 135, 161,  78,  42,   7,  71,  85, 183,  43, 123,  97, 155, 112,
			172, 127, 207,  46, 212, 247, 193, 178,  95,  54,  38, 160, 185, 239,  57, 156,
			 55,  76,  77, 176, 233, 180, 244, 217, 157,  92, 152, 103, 171, 170, 211, 236,
			 31,  96,   0, 129, 255, 110, 115, 229, 208,  25, 228, 175, 148,  37, 162, 253,
			227,  23,  59, 246,  47, 116, 173,  27, 179,  19, 254, 182,  94, 121,  67, 153,
			 93, 159, 144, 133,  98, 196,  61, 150, 105, 117,  64,  11, 111, 242,  34,  50,
			108,  20, 102,  22, 237,  16, 126, 215,  24,   1,  40, 235, 142,  66,  86,  72,
			100,  15,   4, 130, 168, 234, 137, 226, 107,  48, 213,   3, 241,  58,  28,  87,
			 18, 106, 184, 204, 149, 210, 141, 232,  33,  17, 158, 198,  69,   9, 131,  89,
			238, 197, 230, 177, 190,  26, 252,  14,   2,  12,  29, 243, 200,  81,  53,  88,
			  5,  30, 219, 248, 250, 223, 118, 199, 151, 120, 225, 134, 224,  73,  90, 145
		};
		public MainForm()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		
		private delegate void DisplayTimeCallback(string text);
		
		/// <summary>
		/// Writes lblTime from any thread: a call from another thread is passed to the UI thread
		/// with Invoke, which waits until the label is set.
		/// </summary>
		public void DisplayTime(string newText)
		{
			// InvokeRequired required compares the thread ID of the
			// calling thread to the thread ID of the creating thread.
			// If these threads are different, it returns true.
			if (this.lblTime.InvokeRequired)
			{	
				DisplayTimeCallback d = new DisplayTimeCallback(DisplayTime);
				this.lblTime.Invoke(d, new object[] { newText });
			}
			else
			{
				this.lblTime.Text = newText;				
			}			
		}
		
		private delegate void SetProgressCallback(int val);
		
		/// <summary>
		/// Same marshalling as DisplayTime, for the progress bar value.
		/// </summary>
		public void SetProgress(int val)
		{
			// InvokeRequired required compares the thread ID of the
			// calling thread to the thread ID of the creating thread.
			// If these threads are different, it returns true.
			if (this.progressBar2.InvokeRequired)
			{	
				SetProgressCallback d = new SetProgressCallback(SetProgress);
				this.progressBar2.Invoke(d, new object[] { val });
			}
			else
			{
				this.progressBar2.Value = val;	
			}			
		}
		
		/// <summary>
		/// Чтение заголовка файла обновления из подключенного ридера
		/// </summary>
		/// <param name="brr">Ридер</param>
		/// <returns>Удалось ли прочитать хэдер</returns>
		public bool ReadHeader(BinaryReader brr)
		{
			//HEADER
			
			byte[] result;
			byte[] buf = new byte[256];
			// The header is always the first 256 bytes; a file shorter than that returns false and
			// leaves header_struct unchanged.
			int hdd = brr.Read(buf, 0, 256);
			if(hdd != 256)
			{	return false;}
			result = new byte[buf.Length];	
			
			// Undoes the permutation: byte i of result is taken from the raw position given by
			// shuffle_arr[i].
			for(int i = 0; i < result.Length; i++)
            {
                result[i] = buf[shuffle_arr[i]];
            }       
		    for (int i = 0; i < buf.Length; ++i)
            {
                // Subtracts the index modulo 256; adding 0xff00 keeps the sum positive before
                // masking, so result[10] = 5 gives (0xff00 + 5 - 10) & 0xff = 251.
                buf[i] = (byte)((0xff00 + result[i] - i) & 0xff);
            }
			byte[] buffer, device_type_b, version_str_b;
			byte hw_ver_b, protocol_b;
			UInt16 device_code_b;
			int COM_speed_b;			
            
			//device_type
			buffer = new byte[16];
            // Each field byte comes from a fixed position in the decoded buffer, and the order of
            // these assignments fixes the byte order of the field.
            buffer[0] = buf[154];
            buffer[1] = buf[96];
            buffer[2] = buf[100];
            buffer[3] = buf[215];
            buffer[4] = buf[240];
            buffer[5] = buf[244];
            buffer[6] = buf[211];
            buffer[7] = buf[112];
            buffer[8] = buf[13];
            buffer[9] = buf[56];
            buffer[10] = buf[26];
            buffer[11] = buf[206];
            buffer[12] = buf[113];
            buffer[13] = buf[70];
            buffer[14] = buf[223];
            buffer[15] = buf[120];			
			device_type_b = buffer;
			
			//version_str
			buffer = new byte[8];
            buffer[0] = buf[196];
            buffer[1] = buf[71];
            buffer[2] = buf[145];
            buffer[3] = buf[55];
            buffer[4] = buf[199];
            buffer[5] = buf[20];
            buffer[6] = buf[32];
            buffer[7] = buf[214];
            version_str_b = buffer;
			
			//hw_ver
			hw_ver_b = buf[239];
			
			//device_code
			buffer = new byte[2];
            buffer[0] = buf[141];
            buffer[1] = buf[194];
            // BitConverter uses the machine's byte order, so on a little-endian host buffer[0] is
            // the low byte.
            device_code_b = BitConverter.ToUInt16(buffer, 0);
			
			//protocol
			protocol_b = buf[103];
			
			//COM_speed
			buffer = new byte[4];
            buffer[0] = buf[23];
            buffer[1] = buf[130];
            buffer[2] = buf[40];
            buffer[3] = buf[93];
            COM_speed_b = BitConverter.ToInt32(buffer, 0);
			
			
						
			// Results go only into header_struct, so callers read the fields from there after a
			// true return; ASCII decoding keeps padding, which callers remove with Trim.
			header_struct.device_type = Encoding.ASCII.GetString(device_type_b);
			header_struct.version_str = Encoding.ASCII.GetString(version_str_b);
			header_struct.hw_ver = hw_ver_b;
			header_struct.protocol = protocol_b;
			header_struct.device_code = device_code_b;
			header_struct.COM_speed = COM_speed_b;			
			
			return true;
		}
		/// <summary>
		/// header_struct comes from the chosen file and header_device from the connected device;
		/// CheckReady compares the two.
		/// </summary>
		private _FILE_HEADER header_struct;
		private _FILE_HEADER header_device;
		
		private String InFileName;
		
		
		
		private bool isFile;
		private bool isDevice;
		
		
		
		//Обновление прошивки Pic контроллера
		/// <summary>
		/// Обновление прошивки Pic контроллера
		/// </summary>
		/// <param name="worker">Поток</param>
		/// <param name="e">Аргументы</param>
		/// <returns>Успех</returns>
		private bool UpdatePic(BackgroundWorker worker, DoWorkEventArgs e)
		{
			// Real update: packets are sent through p and progress is reported through worker.
			return UpdatePic(false, worker, e);
		}
		
		private bool UpdatePic(bool test)
		{
			// Check-only pass: it reads and validates every packet with no device, worker or event
			// args.
			return UpdatePic(true, null, null);
		}
		/// <summary>
		/// Обновление прошивки Pic контроллера
		/// </summary>
		/// <param name="test">Тестовое чтение</param>
		/// <param name="worker">Поток</param>
		/// <param name="e">Аргументы</param>
		/// <returns>Успех</returns>
		private bool UpdatePic(bool test, BackgroundWorker worker, DoWorkEventArgs e)
		{
			// After the header, the file is a run of records, each a UInt16 length followed by
			// that many bytes; a zero length ends the file successfully.
			StartTime = DateTime.Now;
			string timeFormat = "HH:mm:ss.f";
			DateTime time = new DateTime();
			
			UInt16 len;
			int readed;
			int sent;
			// A record longer than 270 bytes makes Read throw ArgumentException, which counts as a
			// read error.
			byte[] buf = new byte[270];			
			bool read_error = false;			
			
			//Для расчета прогресса
			int total = 0;
			// Progress counts each record as its payload plus its 2-byte length prefix.
			int total_current = 2;
			int progress = 0; 
			
			// FileShare.Read keeps the file from being changed by others while it is streamed, and
			// lets the file check read it again while an update streams it.
			FileStream fs = new FileStream(InFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			BinaryReader br = new BinaryReader(fs);
			if(!ReadHeader(br))
			{
				br.Close();
		 		fs.Close();
				return false;
			}
			
			if(!test)
			{
				// The bytes left after the header are the base for the percentage.
				total = (int)fs.Length - 256;				
				
				// Turns elapsed ticks into a DateTime so the format prints a duration; 75.3 s
				// shows as 00:01:15.3.
				time = new DateTime(DateTime.Now.Subtract(StartTime).Ticks);
				// worker is null in check mode, so it is used only inside !test branches.
				worker.ReportProgress(0, time.ToString(timeFormat));
				
			}
			
			while (true)
			{
				try
				{
					len = br.ReadUInt16();
					if (len == 0)
						{ break; }
					
					try
					{
						readed = br.Read(buf, 0, len);
						// A record cut short by the end of the file fails the whole pass.
						if (len != readed)
						{
							read_error = true;
							break;
						}
					}
					catch (System.ArgumentException)
					{
						read_error = true;
						break;
					}
					
					if (!test)
					{
						// A positive return is success and the byte count used for progress; zero
						// or less closes the file and fails the update at once.
						sent = p.SendGetPacket(buf, len);
						if(sent > 0)
						{
							// Example: total 1000, total_current 2, sent 64 gives total_current 68
							// and progress 6, since the cast truncates 6.8; once a send would pass
							// total, the counter is pinned to total and shows 100.
							if(sent + total_current > total)
							{
								total_current = total;
							}
							else
							{
								total_current += sent + 2;
							}
							progress = (int)((total_current * 100.0) / total);
							if(progress > 100)
							{
								progress = 100;
							}
							
							time = new DateTime(DateTime.Now.Subtract(StartTime).Ticks);
							worker.ReportProgress(progress, time.ToString(timeFormat));
						}
						else
						{
							br.Close();
							fs.Close();
							return false;
						}
					}

				}
				catch (System.IO.EndOfStreamException)
				{
					read_error = true;
					break;
				}
			}
			
			br.Close();
			fs.Close();
			
			if (read_error) 
				{ return false; }	
				
			return true;
			
		}
		
		
		
		/// <summary>
		/// Formats a packet as a text line. Example: act "TX", len 6, bytes 01..06 gives "TX
		/// (006)\t01\t02\t03-04-05\t06\t". Data must hold at least five bytes for the fixed fields.
		/// </summary>
		private static String DysplaySend(String act, byte[] Data, int len)
		{
			
			if (act.Length < 4)
				{ act = act + "     ".Substring(0, 4 - act.Length); }
				
			
			String rt = act + "(" + len.ToString("D3") + ")\t";
			
			rt += Data[0].ToString("X2") +	"\t" + string.Format("{0:X2}", Data[1]) + "\t";
			rt += BitConverter.ToString(Data, 2, 3) + "\t";
			
			if (len - 5 > 0)
				{rt += BitConverter.ToString(Data, 5, len - 5) + "\t"; }
				
			return rt;
		}
		
		
		
		
		/// <summary>
		/// Rebuilds the list from the system's port names and selects the entry matching last_com,
		/// ignoring case; if no entry matches, nothing is selected. Runs on load, on every timer
		/// tick, on disconnect and after the rescan prompt.
		/// </summary>
		private void UpdateCOMs()
		{
			String[] Ports = SerialPort.GetPortNames();
			tcbPorts.Items.Clear();
			tcbPorts.Items.AddRange(Ports);
			
			
			for (int i = 0; i < tcbPorts.Items.Count; i++)
			{
				if (tcbPorts.Items[i].ToString().ToLower() == last_com.ToLower())
					{tcbPorts.SelectedIndex = i;}
			}
		}
		
		
		
		
		/// <summary>
		/// Runs the check pass on the chosen file, sets isFile from the result and shows the
		/// decoded device type and version.
		/// </summary>
		void BtnOpenClick(object sender, EventArgs e)
		{
			if(openFileDialog1.ShowDialog() != DialogResult.OK)
				{return;}
			InFileName = openFileDialog1.FileName;
			lblChoose.Text = "Выбран файл: " + Path.GetFileName(InFileName);				
			toolTip1.SetToolTip(lblChoose, InFileName);
			
			//Проверяем, есть ли в файле ошибки
			if(UpdatePic(true))
			{
				lblStep1Res.Text = "Файл импортирован.";
				lblStep1Res.ForeColor = Color.LimeGreen;
				lblDev.Text = "Устройство: " + header_struct.device_type.Trim() + " v" + header_struct.version_str.Trim();
				isFile = true;
				CheckReady();
			}
			else
			{
				lblStep1Res.Text = "Файл поврежден.";
				lblStep1Res.ForeColor = Color.Red;
				lblDev.Text = "";
				isFile = false;
				CheckReady();
			}				
		}
		
		void MainFormLoad(object sender, EventArgs e)
		{
			UpdateCOMs();
		}
		
		
		
		
		/// <summary>
		/// Ignored while an update runs or before a connection; otherwise it resets the bar and
		/// starts the worker, whose DoWork runs off the UI thread.
		/// </summary>
		void BtnUpdateClick(object sender, EventArgs e)
		{
			if (bwUpdatePic.IsBusy)
				{ return; }

			progressBar2.Maximum = 100;
			progressBar2.Minimum = 0;
			progressBar2.Value = 0;
			
			if (p == null)
				{ return; }

			bwUpdatePic.RunWorkerAsync();
		}
		
		
		
		/// <summary>
		/// If no ports are listed, it offers a rescan first, then rejects a missing selection or
		/// one whose name has no "com".
		/// </summary>
		void BtnConnectClick(object sender, EventArgs e)
		{
			lblStep2Res.Text = "";
			
			if (tcbPorts.Items.Count < 1)
			{
				if (MessageBox.Show(ERR_NO_COM_PORTS, ERR_NO_COM_PORTS_CAP, MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
				{ UpdateCOMs(); }
				
			}
			
			
			if (tcbPorts.Items.Count < 1)
				{ return; }
			
			if (tcbPorts.SelectedItem == null)
			{
				MessageBox.Show(ERR_WRONG_COM_PORTS, ERR_WRONG_COM_PORTS_CAP, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			
			if (!tcbPorts.SelectedItem.ToString().ToLower().Trim().Contains("com"))
			{
				MessageBox.Show(ERR_WRONG_COM_PORTS, ERR_WRONG_COM_PORTS_CAP, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			
			com_port = tcbPorts.SelectedItem.ToString();
			
			// Both modes open the port at 38400; the extra true argument selects slow mode from
			// the checkbox.
			if (chkSlowUpdate.Checked)
				{ p = new pic_bootloader(com_port, 38400, true); }
			else
				{ p = new pic_bootloader(com_port, 38400); }
			
			// A positive result counts as connected; the device identity is then read into
			// header_device for CheckReady.
			if (p.Connect() > 0)
			{				
				header_device.hw_ver = p.ReadDeviceHWver();
				header_device.device_code = p.getDeviceID();
				header_device.device_type = p.ReadDeviceType();
				header_device.version_str = p.ReadDeviceVer();
				lblStep2Res.Text = "Устройство: " + header_device.device_type + " v" + header_device.version_str;
				lblStep2Res.ForeColor = Color.LimeGreen;
				isDevice = true;
				
				// Port controls stay locked until BtnDisconnectClick unlocks them.
				btnConnect.Enabled = false;
				tcbPorts.Enabled = false;
				chkSlowUpdate.Enabled = false;
				btnDisconnect.Visible = true;
				btnOpen.Enabled = true;
				CheckReady();
			}
			else
			{
				p.Close();
				lblStep2Res.Text = "Не удалось соединиться";
				lblStep2Res.ForeColor = Color.Red;
				isDevice = false;
			}		
		}
		
		/// <summary>
		/// Returns the port controls to their state before a connection; isFile and the chosen file
		/// are kept, and btnOpen stays disabled until the next connect.
		/// </summary>
		void BtnDisconnectClick(object sender, EventArgs e)
		{
			if(p != null)
			{
				p.Close();
				p = null;
			}
			UpdateCOMs();
			lblStep2Res.Text = "";
			lblStep2Res.ForeColor = Color.Red;
			isDevice = false;
			
			lblTime.Text = String.Empty;
			lblError.Text = String.Empty;
			progressBar2.Value = 0;
			
			btnConnect.Enabled = true;
			tcbPorts.Enabled = true;
			chkSlowUpdate.Enabled = true;
			btnDisconnect.Visible = false;
			btnOpen.Enabled = false;
			
		}
		
		void MainFormFormClosed(object sender, FormClosedEventArgs e)
		{
			if(p != null)
			{
				p.Close();
			}
		}
		
		/// <summary>
		/// Returns early while either flag is clear, leaving lblError as it is, so the completion
		/// message survives the call made after an update.
		/// </summary>
		private void CheckReady()
		{
			if(!isDevice || !isFile)
			{
				btnUpdate.Enabled = false;
				return;
			}
			
			bool cont_err = false;
			// The checks run in order, and each one overwrites lblError, so with several
			// mismatches the hardware version message is the one shown.
			if(header_struct.device_code != header_device.device_code) 
			{
				cont_err = true;
				lblError.Text = "Несоответствие контроллера подключенного устройства";
			}
			if (header_struct.device_type.Trim() != header_device.device_type.Trim()) 
			{
				cont_err = true;
				lblError.Text = "Несоответствие модели подключенного устройства";
			}
			if(header_struct.hw_ver != header_device.hw_ver) 
			{
				cont_err = true;
				lblError.Text = "Несоответствие аппаратной версии подключенного устройства";
			}			
			
			if (cont_err)
			{
				lblError.ForeColor = Color.Red;
				btnUpdate.Enabled = false;
			}
			else
			{
				lblError.Text = string.Empty;
				btnUpdate.Enabled = true;
			}	
		}			
		
		void BtnExitClick(object sender, EventArgs e)
		{
			Application.Exit();
		}
		
		
		/// <summary>
		/// Runs on the worker thread; UpdatePic's bool becomes e.Result for the completion handler.
		/// </summary>
		void BwUpdatePicDoWork(object sender, DoWorkEventArgs e)
		{  //Обновление прошивки контроллера Microchip
			BackgroundWorker worker = sender as BackgroundWorker;
			e.Result = UpdatePic(worker, e);	
		}
		
		/// <summary>
		/// Raised on the thread that started the worker; UserState carries the elapsed time string
		/// built in UpdatePic.
		/// </summary>
		void BwUpdatePicProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			progressBar2.Value = e.ProgressPercentage;
			lblTime.Text = e.UserState as String;
		}
		
		void BwUpdatePicRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			bool res = false;
			// On an exception only the message is shown, and the labels keep their earlier state.
			if (e.Error != null)
			{
		        MessageBox.Show(e.Error.Message);
		        return;
		    }
			else
			{
				res = (bool)e.Result;
				if(res)
				{
					MessageBox.Show(MSG_BOOTLOADING_END, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
					lblError.Text = MSG_BOOTLOADING_END;
					lblError.ForeColor = Color.LimeGreen;
					// Reads type and version again so the label shows the firmware now on the
					// device, then the port is closed and the update waits for a new connection.
					header_device.device_type = p.ReadDeviceType();
					header_device.version_str = p.ReadDeviceVer();							
					lblStep2Res.Text = "Устройство: " + header_device.device_type + " v" + header_device.version_str;
					lblStep2Res.ForeColor = Color.LimeGreen;
					p.Close();
					isDevice = false;
					CheckReady();
				}
				else
				{
					MessageBox.Show("Ошибка при обновлении прошивки", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);	
					lblError.Text = "Ошибка при обновлении прошивки";
					lblError.ForeColor = Color.Red;
				}
				
			}
		}
		
		/// <summary>
		/// Fires every 1500 ms, even while connected or during an update.
		/// </summary>
		void Timer1Tick(object sender, EventArgs e)
		{
			UpdateCOMs();
		}
		
		void TcbPortsSelectedIndexChanged(object sender, EventArgs e)
		{
			
			if (tcbPorts.Items.Count < 1)
			{ return; }
				
			if (tcbPorts.SelectedItem == null)
			{ return; }
			
			// Only entries containing "com" are remembered, stored in lowercase.
			if (!tcbPorts.SelectedItem.ToString().ToLower().Trim().Contains("com"))
			{ return; }
			
			last_com = tcbPorts.SelectedItem.ToString().ToLower();
		}
		
		void ProgressBar2Click(object sender, EventArgs e)
		{
	
		}
	}
}
