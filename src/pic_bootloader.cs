/*
 * Implements the host side of a serial-line bootloader protocol. SendPacket frames a command with
 * two STX bytes, DLE escapes, a two's-complement checksum and an ETX, then writes it in small
 * timed chunks; GetPacket does the reverse, hunting for the start pair, unescaping and checking
 * the checksum. SendGetPacket pairs the two with retries, and the Read* methods build one-command
 * requests on top of it and decode fixed reply offsets. Settings come from an INI file next to the
 * working directory, read at construction; Connect must succeed before any exchange, because it
 * creates the SerialPort that every send and receive uses.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection; 
using System.Windows.Forms; 
using System.IO.Ports;     


namespace MelmeVo
{
    /// <summary>
    /// Holds one serial port, its chunking settings and the device details learned by Connect;
    /// Close releases the port so a later Connect reopens it.
    /// </summary>
    internal class pic_bootloader
    {
        
        /// <summary>
        /// Framing bytes: a frame starts with two STX, ends with one ETX, and a DLE precedes any
        /// payload or checksum byte equal to one of these three.
        /// </summary>
        const byte STX                      = 0x55;
        const byte ETX                      = 0x04;
        const byte DLE                      = 0x05;
        /// <summary>
        /// Negative results returned in place of a byte count, so callers can test result &lt; 0 or
        /// result &lt;= 0 to detect failure.
        /// </summary>
        const int ERROR_GEN_READWRITE       = -1;
        const int ERROR_READ_TIMEOUT        = -2;
        const int ERROR_READ_LIMIT          = -3;
        const int ERROR_BAD_CHKSUM          = -4;
        const int ERROR_RETRY_LIMIT         = -5;
        const int ERROR_INVALID_COMMAND     = -6;
        const int ERROR_BLOCK_TOO_SMALL     = -7;
        const int ERROR_PACKET_TOO_BIG      = -8;
        const int ERROR_OFF_BOUNDRY         = -9;
        const int ERROR_BPA_TOO_SMALL       = -10;
        const int ERROR_BPA_TOO_BIG         = -11;
        const int ERROR_VERIFY_FAILED       = -12;
        const int ERROR_OFF_BOUNDRY2        = -13;
        const int ERROR_VERIFY_EXT_LEN      = -113;
        /// <summary>
        /// Default receive limit used by the two-argument SendGetPacket overload.
        /// </summary>
        const int MAX_PACKET                = 261;
        /// <summary>
        /// Command codes; ReadVersion sends COMMAND_READVER as the first request byte.
        /// </summary>
        const byte COMMAND_READVER          = 0x00;
        const byte COMMAND_READPM           = 0x01;
        const byte COMMAND_WRITEPM          = 0x02;
        const byte COMMAND_ERASEPM          = 0x03;
        const byte COMMAND_READEE           = 0x04;
        const byte COMMAND_WRITEEE          = 0x05;
        const byte COMMAND_READCFG          = 0x06;
        const byte COMMAND_WRITECFG         = 0x07;
        const byte COMMAND_VERIFYOK         = 0x08;
        const byte COMMAND_RD_EXTERN        = 0x09;
        const byte COMMAND_ER_EXTERN        = 0x0A;

        /// <summary>
        /// ReadSettings fills CommTimeOut, DeviceMode and MaxRetry from the INI file, and Connect
        /// fills DeviceCode and DeviceName; PortHandle &gt; 0 means OpenPIC has opened the port.
        /// </summary>
        public struct PICBOOT
        {
            public int PortHandle; 
            public uint CommTimeOut;
            public ushort MaxRetry;
            public byte DeviceMode;
            public string DeviceName;
            public string DeviceCode;
        }

        /// <summary>
        /// Explicit 16-byte layout; offsets 1 and 11 are left as gaps, so each multi-byte field
        /// starts on an even offset.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct _PIC
        {
            [FieldOffset(0)]  public byte   BootCmd;
            [FieldOffset(2)]  public ushort BootDatLen;
            [FieldOffset(4)]  public uint   BootAddr;
            [FieldOffset(8)]  public ushort BytesPerBlock;
            [FieldOffset(10)] public byte   BytesPerAddr;
            [FieldOffset(12)] public ushort MaxRetrys;
            [FieldOffset(14)] public ushort DeviceType;
        }


        private string comPort;
        private int bitRate;
        /// <summary>
        /// A struct held in a field, so assignments such as PicBootS.DeviceCode = ... change the
        /// stored value in place.
        /// </summary>
        private PICBOOT PicBootS;
        private string iniFile;
        //Dialog Strings 
        const string STATUS_NO_VERSION_INFO  = "No firmware version available...";

        //byte masks
        const int LOWER_BYTE_MASK = 0xFF;
        const int LOWER_WORD_MASK = 0xFFFF;
        const int ROW_START_MASK  = 0xFFFF00;
        const int UPPER_BYTE_MASK2= 0x1FE0000;
        const int FULL_ADDRESS_MASK = 0x1FFFFFF;
        
        private string appPath;
        /// <summary>
        /// Null until OpenPIC runs; each write in SendPacket and each read in GetPacket goes
        /// through this instance.
        /// </summary>
        private SerialPort serialPort; 

        /// <summary>
        /// Win32 profile-file functions; iniFile set by ReadSettings is passed as the file path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);





        public pic_bootloader(string comport, int bitrate)
            : this(comport, bitrate, false)
        {

        }

        /// <summary>
        /// PackSize is the number of frame bytes per serialPort.Write, and PackDelay is the sleep
        /// in milliseconds after each write.
        /// </summary>
        private int PackSize = 20;
        private int PackDelay = 20; 

        public pic_bootloader(string comport, int bitrate, bool SlowUpdate)
        {
            comPort = comport;
            bitRate = bitrate;

            // Slow mode sends 5 bytes per write with a 25 ms pause; otherwise 20 bytes with a 20
            // ms pause.
            if (SlowUpdate)
            {
                PackSize = 5;
                PackDelay = 25; 
            }
            else 
            {
                PackSize = 20;
                PackDelay = 20; 
            }

            ReadSettings();
        }

        /// <summary>
        /// Formats a frame for display: the action padded to four characters, the length as three
        /// digits, bytes 0 and 1 in hex, bytes 2 to 4 dash-separated, then the rest. For example,
        /// act "RD" with len 5 gives "RD  (005)\t" followed by the hex fields. Data must hold at
        /// least five bytes.
        /// </summary>
        static string DysplaySend(string act, byte[] Data, int len)
        {
            string DispayString;

            if (act.Length < 4)
            {
                act += "     ".Substring(0, (4 - act.Length));
            }
            DispayString = act + "(" + len.ToString("D3") + ")\t";
            DispayString = DispayString + Data[0].ToString("X2") + "\t" + Data[1].ToString("X2") + "\t";
            DispayString = DispayString + BitConverter.ToString(Data, 2, 3) + "\t";
            if (len - 5 > 0)
            {
                DispayString = DispayString + BitConverter.ToString(Data, 5, len - 5) + "\t";
            }
            return DispayString;
        }

        /// <summary>
        /// The size argument of 20 lets the Win32 call return at most 19 characters of the value; a
        /// missing key yields the empty default.
        /// </summary>
        public string GetSetting(string INISection, string INIKey)
        {
            StringBuilder strRet = new StringBuilder(LOWER_BYTE_MASK);
            GetPrivateProfileString(INISection, INIKey, "", strRet, 20, iniFile);
            return strRet.ToString();
        }

        /// <summary>
        /// The INI path is the current directory plus the executing assembly's name with ".ini", so
        /// an assembly named Tool reads Tool.ini. Missing or non-numeric values become 0 through
        /// Val; a MaxRetry of 0 makes the two-argument SendGetPacket return ERROR_RETRY_LIMIT
        /// without sending. PortHandle is reset so the next Connect opens the port.
        /// </summary>
        public void ReadSettings()
        {
            appPath = System.Environment.CurrentDirectory;
            string AppName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            iniFile = System.Environment.CurrentDirectory + "\\" + AppName + ".ini"; 

            PicBootS.CommTimeOut = (uint)(Val(GetSetting("PIC24FBOOT", "CommTimeOut")));
            PicBootS.DeviceMode = (byte)(Val(GetSetting("PIC24FBOOT", "devicemode")));
            PicBootS.MaxRetry   = (ushort)(Val(GetSetting("PIC24FBOOT", "maxretry")));
            PicBootS.PortHandle = 0;
        }

        /// <summary>
        /// Parses hexadecimal digits without a prefix, so "FF" gives 255; unparsable text gives 0.
        /// </summary>
        private long CLngHex(string p)
        {
            long ret = 0;
            Int64.TryParse(p, System.Globalization.NumberStyles.AllowHexSpecifier, null, out ret);
            return ret;
        }

        /// <summary>
        /// Parses a decimal integer, so "12a" or an empty string gives 0.
        /// </summary>
        private Int64 Val(string p)
        {
            long ret = 0;
            Int64.TryParse(p, out ret);
            return ret;
        }

        public string getDeviceName()
        {
            return PicBootS.DeviceName; 
        }

        /// <summary>
        /// DeviceCode is the decimal text built by ReadDeviceID; before Connect it is null, and the
        /// parse then fails and 0 is returned.
        /// </summary>
        public ushort getDeviceID()
        {
            ushort devId;
            if (ushort.TryParse(PicBootS.DeviceCode, out devId))
            {
                return devId;
            }
            return 0;
        }



        /// <summary>
        /// Builds the whole frame in tdata before writing. For payload {0x00, 0x02} the sum is 2
        /// and the checksum is (~2 + 1) &amp; 0xFF = 0xFE, giving 55 55 00 02 FE 04. A payload byte
        /// 0x04 goes out as 05 04. The worst case, every byte escaped, fits the 522-byte buffer up
        /// to 258 payload bytes. The loop counter err ends at NumOfBytes, so success returns the
        /// payload count, not the framed length.
        /// </summary>
        private int SendPacket(byte[] PacketData, ushort NumOfBytes)
        {
            int err;
            uint chksum = 0;
            byte tempc;
            byte[] tdata = new byte[522];
            int NumBytesSnd = 0;

            int i = 0;
            int sendbytes; 

            tempc = STX;
            for (err = 0; err < 2; err++)
            {
                tdata[NumBytesSnd++] = tempc;
            }
            for (err = 0; err < NumOfBytes; err++)
            {
                if ((PacketData[err] == ETX) || (PacketData[err] == DLE) || (PacketData[err] == STX))
                {
                    tempc = DLE;
                    tdata[NumBytesSnd++] = tempc;
                }
                tempc = PacketData[err];
                chksum += tempc;
                tdata[NumBytesSnd++] = tempc;
            }
            // Two's complement of the low byte of the sum, so the receiver's sum over payload plus
            // checksum is 0 modulo 256.
            tempc = (byte)((~chksum + 1) & LOWER_BYTE_MASK);
            if ((tempc == ETX) || (tempc == DLE) || (tempc == STX))
            {
                tempc = DLE;
                tdata[NumBytesSnd++] = tempc;
            }
            // Recomputed because tempc may have just been overwritten with DLE.
            tempc = (byte)((~chksum + 1) & LOWER_BYTE_MASK);
            tdata[NumBytesSnd++] = tempc;
            tempc = ETX;
            tdata[NumBytesSnd++] = tempc;
            try
            {
                // Writes the frame in PackSize pieces with a pause after each; a 23-byte frame
                // with PackSize 20 goes out as 20 bytes and then 3 bytes.
                while (i < NumBytesSnd)
                {
                    if (i + PackSize > NumBytesSnd)
                    {
                        sendbytes = NumBytesSnd - i;
                    }
                    else
                    {
                        sendbytes = PackSize; 
                    }
                    serialPort.Write(tdata, i, sendbytes); 
                    System.Threading.Thread.Sleep(PackDelay); 
                    i = i + PackSize;  
                }
                
            }
            catch (System.Exception)
            {
                err = ERROR_GEN_READWRITE;
            }

            return err;
        }

        /// <summary>
        /// Only the first two bytes are sent. The reply overwrites PacketData, so bytes 2 and 3 are
        /// the reply's high and low ID bytes; 0x01, 0x2C gives "300". One attempt with a receive
        /// limit of 10; an empty string means failure.
        /// </summary>
        private string ReadDeviceID()
        {
            byte[] PacketData;
            string DeviceID = "";
            int result;
            PacketData = new byte[20];

            PacketData[0] = 18;  // 0x12
            PacketData[1] = 2;
            PacketData[2] = 0;
            PacketData[3] = 0;

            result = SendGetPacket(PacketData, 2, 10, 1);
            if (result <= 0)
            {
                DeviceID = "";
            }
            else
            {
                DeviceID = (PacketData[2] * 256 + PacketData[3]).ToString();
            }
            return DeviceID;
        }

        /// <summary>
        /// Returns reply byte 2, or 0 on any failure, after a single attempt.
        /// </summary>
        public byte ReadDeviceHWver()
        {
            byte[] PacketData;
            PacketData = new byte[20];

            PacketData[0] = 20;  // 0x14
            PacketData[1] = 1;
            int result;
            byte HWver; 

            result = SendGetPacket(PacketData, 2, 10, 1);
            if (result <= 0)
            {
                HWver = 0;
            }
            else
            {
                HWver = PacketData[2];
            }
            return HWver;
        }

        /// <summary>
        /// Two attempts with a receive limit of 20, which can store 21 bytes, hence the 21-byte
        /// buffer. TermPos ends one past the last nonzero byte in reply bytes 2 to 17, so trailing
        /// zeros are dropped but inner zeros are kept: A B 0 C 0 gives four characters.
        /// </summary>
        public string ReadDeviceType()
        {
            byte[] PacketData;
            string ret = "";
            int TermPos = 0; 
            int result;
            PacketData = new byte[21];

            PacketData[0] = 23;  // 0x17
            PacketData[1] = 1;

            result = SendGetPacket(PacketData, 2, 20, 2);
            if (result <= 0)
            {
                ret = "";
            }
            else
            {

                for (int i = 0; i < 16; i++)
                {
                    if (PacketData[i + 2] > 0)
                        TermPos = i + 1;
                }

                ret = ASCIIEncoding.ASCII.GetString(PacketData, 2, TermPos);
            }
            return ret;
        }

        /// <summary>
        /// Like ReadDeviceType, but it takes up to 8 characters from reply bytes 2 to 9, with a
        /// receive limit of 15.
        /// </summary>
        public string ReadDeviceVer()
        {
            byte[] PacketData;
            string ret = "";
            int TermPos = 0; 
            int result;
            PacketData = new byte[20];
                        
            PacketData[0] = 21;  // 0x15
            PacketData[1] = 1;

            result = SendGetPacket(PacketData, 2, 15, 2);
            if (result <= 0)
            {
                ret = "";
            }
            else
            {

                for (int i = 0; i < 8; i++)
                {
                    if (PacketData[i + 2] > 0)
                        TermPos = i + 1; 
                }

                 ret = ASCIIEncoding.ASCII.GetString(PacketData, 2, TermPos);
            }
            return ret; 
        }

        /// <summary>
        /// First finds two consecutive STX bytes (a non-STX resets the count), then stores the body
        /// until ETX. A DLE makes the next byte literal, and an STX in the body goes back to the
        /// search, where one more STX restarts the frame. The limit test allows index ByteLimit, so
        /// the buffer needs ByteLimit + 1 bytes. It returns the stored count, checksum included: 00
        /// 02 FE sums to 0x100 and gives 3.
        /// </summary>
        private int GetPacket(ref byte[] PacketData, uint ByteLimit)
        {
            int NumBytesRec = 0;
            uint chksum = 0;
            byte tempc;
            byte EtxCnt = 2;
            bool flgTimeOut = true;
            // This count is never reset within a call, so the 1000th byte read while searching,
            // across all restarts, ends the call with ERROR_READ_TIMEOUT.
            int flgFirstByte = 1000;
                       
                        
            while (EtxCnt > 0)
            {
                if (flgTimeOut)
                {
                    while (EtxCnt > 0)
                    {
                        try
                        {
                            // ReadByte throws TimeoutException after serialPort.ReadTimeout
                            // milliseconds with no data, and InvalidOperationException if the port
                            // is closed.
                            tempc = (byte)serialPort.ReadByte();
                            flgFirstByte--;
                            if (flgFirstByte == 0)
                            {
                                return ERROR_READ_TIMEOUT;
                            }
                        }
                        catch (TimeoutException)
                        {
                            return ERROR_READ_TIMEOUT;
                        }
                        catch (InvalidOperationException)
                        {
                            return ERROR_GEN_READWRITE;
                        }

                        if (tempc == STX)
                        {
                            EtxCnt = (byte)(EtxCnt - 1);
                        }
                        else
                        {
                            EtxCnt = 2;
                        }
                    }
                    NumBytesRec = 0;
                    chksum = 0;
                    // Resets the count and checksum for the new frame. EtxCnt = 1 keeps the outer
                    // loop running until ETX, and it leaves a body STX needing only one more STX
                    // to restart.
                    EtxCnt = 1;
                    flgTimeOut = false;
                }

                try
                {
                    tempc = (byte)serialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                    return ERROR_READ_TIMEOUT;
                }
                catch (InvalidOperationException)
                {
                    return ERROR_GEN_READWRITE;
                }


                switch (tempc)
                {
                    case ETX:
                        EtxCnt = 0;
                        break;

                    case DLE:
                        
                        try
                        {
                            tempc = (byte)serialPort.ReadByte();
                        }
                        catch (TimeoutException)
                        {
                            return ERROR_READ_TIMEOUT;
                        }
                        catch (InvalidOperationException)
                        {
                            return ERROR_GEN_READWRITE;
                        }


                        if (NumBytesRec > ByteLimit)
                        {
                            return ERROR_READ_LIMIT;
                        }
                        PacketData[NumBytesRec] = tempc;
                        chksum = chksum + tempc;
                        NumBytesRec = NumBytesRec + 1;
                        break;

                    case STX:
                        flgTimeOut = true;
                        break;

                    default:
                        if (NumBytesRec > ByteLimit)
                        {
                            return ERROR_READ_LIMIT;
                        }
                        PacketData[NumBytesRec] = tempc;
                        chksum = chksum + tempc;
                        NumBytesRec = NumBytesRec + 1;
                        break;
                }
            }
            // A valid frame, checksum included, sums to 0 modulo 256, so any nonzero result
            // rejects it.
            tempc = (byte)((~chksum + 1) & LOWER_BYTE_MASK);
            if (tempc != 0)
            {
                return ERROR_BAD_CHKSUM;
            }
            return NumBytesRec;
        }

        /// <summary>
        /// PacketData is both the request and the reply buffer, so the request bytes are
        /// overwritten by the response. Only timeouts and bad checksums are retried; other errors
        /// end the loop at once and are returned. Returns the number of bytes sent, not received,
        /// on success.
        /// </summary>
        public int SendGetPacket(byte[] PacketData, ushort SendNumOfBytes, ushort RecvByteLimit, ushort NumOfRetrys)
        {
            int RecPacketNumOfBytes;
            // Counts attempts: NumOfRetrys 2 allows two send/receive rounds, and the third pass
            // returns ERROR_RETRY_LIMIT; 0 fails before sending anything.
            int Retrys = NumOfRetrys;
            int SendPacketNumOfBytes;


            do
            {
                if (Retrys == 0)
                {
                    return ERROR_RETRY_LIMIT;
                }
                Retrys = Retrys - 1;
                RecPacketNumOfBytes = SendPacket(PacketData, SendNumOfBytes);
                if (RecPacketNumOfBytes < 0)
                {
                    return RecPacketNumOfBytes;
                }
                // Saved because RecPacketNumOfBytes is reused for GetPacket's result; for a
                // two-byte request this holds 2.
                SendPacketNumOfBytes = RecPacketNumOfBytes;
                RecPacketNumOfBytes = GetPacket(ref PacketData, RecvByteLimit);
            } while ((RecPacketNumOfBytes == ERROR_READ_TIMEOUT) || (RecPacketNumOfBytes == ERROR_BAD_CHKSUM));
            // A receive error other than a timeout or bad checksum ends the loop and is returned.
            if (RecPacketNumOfBytes < 0)
            {
                return RecPacketNumOfBytes;
            }
            return SendPacketNumOfBytes;
        }

        /// <summary>
        /// With MAX_PACKET as the limit, PacketData must hold 262 bytes; retries come from MaxRetry
        /// in the INI file.
        /// </summary>
        public int SendGetPacket(byte[] PacketData, ushort SendNumOfBytes)
        {
            return SendGetPacket(PacketData, SendNumOfBytes, MAX_PACKET, PicBootS.MaxRetry);
        }

        private string ReadVersion()
        {
            byte[] PacketData;
            string DevVersion = ""; 
            int result;
            PacketData = new byte[20];

            PacketData[0] = COMMAND_READVER;
            PacketData[1] = 2;
            result = SendGetPacket(PacketData, 2, 10, 1);
            if (result <= 0)
            {
                DevVersion = ""; 
            }
            else
            {
                // Reply byte 3 is printed before byte 2, so bytes 2 = 5 and 3 = 1 give "v1.5".
                DevVersion = "v"+PacketData[3].ToString()+"."+PacketData[2].ToString();
            }
            return DevVersion; 
        }

        /// <summary>
        /// Opens the port only when PortHandle &lt;= 0, so repeated calls reuse it. Then it reads
        /// the device ID, looks up its name and reads the version. It returns -1 if the port fails
        /// to open, -2 if there is no ID, -3 if there is no version, and 14 on success. After -2 or
        /// -3 the port stays open until Close.
        /// </summary>
        public int Connect()
        {
            int ret;
            string DevVersion = "";
            ret = 1;
            


            if (PicBootS.PortHandle <= 0)
            {
                PicBootS.PortHandle = OpenPIC((int)PicBootS.CommTimeOut);
            }

            if (PicBootS.PortHandle <= 0)
            {
                ret = -1;
                return ret;
            }

            PicBootS.DeviceCode = ReadDeviceID();
            if (PicBootS.DeviceCode == "")
            {
                ret = -2;
                return ret;
            }

            // The DEVICELIST key is the decimal device code; when it has no entry, a second lookup
            // is made with an empty key.
            PicBootS.DeviceName = GetSetting("DEVICELIST", PicBootS.DeviceCode);
            if (PicBootS.DeviceName == "")
            {
                PicBootS.DeviceName = GetSetting("DEVICELIST", "");
            }

            DevVersion = ReadVersion(); 
            if (DevVersion == "")
            {
                ret = -3;
                return ret; 
            }


            ret = 14; //good connect
            return ret;
        }


        /// <summary>
        /// Creates a new SerialPort each time with no parity and 8 data bits, and a read timeout
        /// taken from CommTimeOut in milliseconds. It returns 1, or -1 if construction or Open
        /// throws, for example when the named port is missing or in use.
        /// </summary>
        private int OpenPIC(int ReadTimeOut)
        {
            int ret = -1;

            try
            {
                serialPort = new SerialPort(comPort, bitRate, Parity.None, 8);
                serialPort.ReadTimeout = ReadTimeOut;

                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort.Open();
                ret = 1;
            }
            catch (Exception)
            {
                ret = -1;
            }
            return ret;
        }






        /// <summary>
        /// Resetting PortHandle makes the next Connect call OpenPIC again.
        /// </summary>
        public void Close()
        {
            if ((serialPort != null) && (serialPort.IsOpen))
            {
                serialPort.Close(); 
            }
            PicBootS.PortHandle = 0;
        }

    }
}
