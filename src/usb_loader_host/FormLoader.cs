/*
 * Updates firmware on a USB HID device over a request and reply protocol driven by two Windows
 * Forms timers. When the form is shown, an embedded Intel HEX resource is parsed into a flat image
 * whose offset 0 is address 0x08004000, and max_add records its length padded to a multiple of
 * 1024. When the expected device arrives, timer2 sends one information query and shows the
 * reported version. Pressing Update resets the shared state and starts timer1, whose ticks walk
 * the steps information, start, code transfer in 1024-byte chunks of 31-byte packets, result check
 * and run application. The receive handler copies each reply into inPacket and sets dataReceived,
 * which the tick handlers consume and clear.
 */
namespace usb_loader_host
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using UsbLibrary;

    /*!
		@defgroup usbpororcol USB通讯协议
		@brief USB HID 对IAP的升级协议
	*/
	public class FormLoader : System.Windows.Forms.Form
	{ 	

		/*!
			@enum UPDATAENUM
			@ingroup usbpororcol
			@brief 描述IAP的状态
		*/
		private enum UPDATAENUM
		{
			/// <summary>
			/// Host-side step of the update sequence held in updataStep; timer1_Tick dispatches on
			/// it and checkAck advances it after an accepted reply.
			/// </summary>
			get_device_infomation =0,
			start_updata =1,
			send_code = 2,
			check_result= 3,
			finsh = 4,
		}

	/*!
		@enum REQENUM
		@ingroup usbpororcol
		@brief 描述IAP的命令
	*/
		private enum REQENUM
		{
			/// <summary>
			/// Command codes written as byte 1 of each outgoing packet and expected back in byte 1
			/// of the information and result replies; request holds the one whose reply is awaited.
			/// </summary>
			get_information =0,
			start_updata =1,
			start_vector =2,
			send_code = 3,
			get_result= 4,
			execute_application = 5,
		}




		UsbLibrary.UsbHidPort usb;
		bool  FileLoaded = false;
		bool  DeviceFounded = false;
		bool dataSended = false;
		bool dataReceived = false;
		/// <summary>
		/// Image to send; replaced by the 128 KiB array from ConvertToBin, where unwritten bytes
		/// are 0xFF.
		/// </summary>
		byte[] BinBuffer = new Byte[0x10000];
		/// <summary>
		/// Report buffers; the protocol code writes or compares only bytes 0 to 32.
		/// </summary>
		byte[] outPacket = new byte[65];
		byte[] inPacket = new byte[65];
        byte[] head = new byte[3];
        byte[] loadHead = new Byte[3];
		/// <summary>
		/// Image length in bytes from the file, rounded up to a multiple of 1024; it bounds both
		/// the transfer and the checksum.
		/// </summary>
		int max_add = 0;
		/// <summary>
		/// Tick count for timer1's start-up wait; pinned at 300 once the wait ends, so only
		/// UFirmware restarts it.
		/// </summary>
		int start_update = 0;
		int wait_count = 0;
		/// <summary>
		/// Offset in BinBuffer of the next byte to transmit.
		/// </summary>
		int addSend = 0;
		int packet_counter = 0;
		UInt32 checkSum = 0;
		/// <summary>
		/// Command whose reply is awaited while waitAck is set; tells checkAck and the timeout path
		/// which check or message applies.
		/// </summary>
		REQENUM request = REQENUM.get_information;
		UPDATAENUM updataStep = UPDATAENUM.get_device_infomation;
		bool is_encrypt = false;
		bool waitAck = false;
		bool downLoadFail = false;
		bool isBootupdate = false;
		/// <summary>
		/// Ticks spent waiting for a reply; 20 without data count as no answer.
		/// </summary>
		int timerCounter = 0;
		/// <summary>
		/// True once the device has accepted the current chunk header, so outCodeDate sends data
		/// packets instead of a new header.
		/// </summary>
		bool vectorStart = false;
		/// <summary>
		/// Start offset of the chunk in progress, followed by the byte counts planned and already
		/// sent for it.
		/// </summary>
		int vector=0;
		int vectorBytes=0;
		int vectorBytesSended=0;
		/// <summary>
		/// Idle ticks left after a chunk before the next chunk header goes out.
		/// </summary>
		int vectorDelay = 0;
		/// <summary>
		/// Tick counter of timer2: counts to 100 before the information query, then holds 200 once
		/// the query is sent.
		/// </summary>
		int getinfo = 0;
		System.Text.StringBuilder BinText = new System.Text.StringBuilder();
		char[] hexchar= {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button DownLoad;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button btn_app;
        private System.Windows.Forms.TextBox PacketCounter;
        private Timer timer1;
        private Button btn_boot;
        private Label lb_verson;
        private Timer timer2;
        private Label label1;
        private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Creates the port for product id 1 and vendor id 0 and subscribes to its events; the
		/// data, removal and specified-removal handlers marshal onto the UI thread when needed.
		/// </summary>
		public FormLoader()
		{
			InitializeComponent();
			usb = new UsbHidPort();
            usb.ProductId = 1;
            usb.VendorId = 0;

			/*!
				usb.OnSpecifiedDeviceArrived += 
				@brief usb设备连接事件
			*/
			usb.OnSpecifiedDeviceArrived +=new System.EventHandler(this.usbOnSpecifiedDeviceArrived);

			/*!
				usb.OnSpecifiedDeviceRemoved += 
				@brief usb设备断开事件
			*/
			usb.OnSpecifiedDeviceRemoved +=new System.EventHandler(this.usbOnSpecifiedDeviceRemoved);

			/*!
				usb.OnDeviceArrived +=
				@brief 系统连接了另外一个USB设备
			*/
			usb.OnDeviceArrived +=new System.EventHandler(this.usbOnDeviceArrived);
			
			/*!
				usb.OnDeviceRemoved +=
				@brief 系统移除了另外一个USB设备
			*/
			usb.OnDeviceRemoved +=new System.EventHandler(this.usbOnDeviceRemoved);

			/*!
				usb.OnDataRecieved +=
				@brief USB设备接收数据事件
			*/
			usb.OnDataRecieved +=new DataRecievedEventHandler(this.usbOnDataRecieved);
			
			/*!
				usb.OnDataSend +=
				@brief USB设备数据发送完成事件
			*/
			usb.OnDataSend +=new System.EventHandler(this.usbOnDataSend);
			this.SuspendLayout();
		}
		

		/// <summary>
		/// For each 128-byte block below 0xE800, XORs the first 64 bytes in place with the
		/// following 64; the second half is left unchanged, so XORing again restores the first
		/// half.
		/// </summary>
		private void Encryption()
		{
            for(int i=0;i<0xE800; i+=128)
            {
                for(int k=0;k<64;k++)
                {
                    BinBuffer[i+k] ^= BinBuffer[i + k+64];
                }
            }
		}


		/*!
			@brief USB HANDLE
		*/
		protected override void OnHandleCreated(EventArgs e)
		{
			// Registers the form's handle with the port as soon as it exists, before base
			// processing raises HandleCreated.
			usb.RegisterHandle(Handle);
			base.OnHandleCreated(e);
		}

		/*!
			@brief USB MESSAGE
		*/
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			// Passes each message and its WParam to the port after the form's own handling.
			usb.ParseMessages(m.Msg,m.WParam);
		}

		private  void usbOnDataRecieved(object sender, DataRecievedEventArgs args)
		{
			// A call from another thread is re-run on the UI thread through Invoke; a failure of
			// that call is only written to the console.
			if (this.InvokeRequired)
			{
				// Excuting on a different Thread, call bas method syncronized to main windows thread 
				// so we can handle the form controls
				try
				{
					this.Invoke(new DataRecievedEventHandler(this.usbOnDataRecieved), new object[]{sender,args});
				} catch(Exception e) {
					System.Console.WriteLine(e.ToString());
				}
			} 
			else	// We are on the main thread
			{
				// packet_counter counts replies and timer1's start-up wait reads it; only the
				// first 33 bytes are copied, the span every check reads.
				packet_counter++;
				for(int i = 0; i < 33; i++)
					inPacket[i] = args.data[i];
				PacketCounter.Text = "Progressing:"+packet_counter.ToString();
				// Whichever tick handler runs next takes this flag as a fresh reply and clears it.
				dataReceived = true;
			}
		}

		/*!
			@brief USB设备连接
		*/
		private void usbOnDeviceArrived(object sender, EventArgs e)
		{
			// Any device arriving while the target is not yet found triggers a presence check for
			// the configured ids.
			if (!DeviceFounded)
			{
                textBox1.Text = "Found a Device";
                usbSendConnectData();
			}
		}
		
		/*!
			@brief USB设备移除
		*/
		private void usbOnSpecifiedDeviceRemoved(object sender, EventArgs e)
		{

			if (this.InvokeRequired)
			{
				this.Invoke(new System.EventHandler(this.usbOnSpecifiedDeviceRemoved), new object[]{sender,e});
			} 
			else	// We are on the main thread
			{
                textBox1.Text = "My device was removed";
				DeviceFounded = false;
                lb_verson.Text = "";
              
                // Stops the information query; with DeviceFounded false, the next Update press
                // retries detection instead of starting.
                timer2.Enabled = false;
            }
		}

		/*!
			@brief USB设备连接(指定VID和PID设备)
		*/
		private  void usbOnSpecifiedDeviceArrived(object sender, EventArgs e)
		{
            // Starts timer2's information query from a zero count.
            textBox1.Text = "My device was found";
			DeviceFounded = true;

            timer2.Enabled = true;
            timer2.Start();
            getinfo = 0;
        }

        /*!
			@brief USB设备移除
		*/
        private void usbOnDeviceRemoved(object sender, EventArgs e)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new System.EventHandler(this.usbOnDeviceRemoved), new object[]{sender,e});
			} 
			else	// We are on the main thread
			{
                textBox1.Text = "Device was removed";
            }
		}

		/*!
			@brief USB发送数据
		*/
		private void usbOnDataSend(object sender, EventArgs e)
		{
			textBox1.Text = "Some data was send";
            dataSended = true;
		}

        /*!
          加载 程序文件
        */
        private void loadApp()
		{
            // Reads the embedded resource named after the assembly plus .rom.hex as text and
            // parses it into the image.
            System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = assm.GetName().Name + ".rom.hex";
            System.IO.Stream s = assm.GetManifestResourceStream(resourceName);
            System.IO.StreamReader rd = new System.IO.StreamReader(s);
            string fileText = rd.ReadToEnd();
            rd.Close();
            /*!
            解码 hex文件
            */
            BinBuffer = ConvertToBin(fileText);
            // Marks the loaded image as the application and offers the boot image instead; Update
            // is enabled even after a failed parse, but the click handler and UFirmware both check
            // FileLoaded.
            isBootupdate = false;
            btn_boot.Enabled = true;
            btn_app.Enabled = false;
            DownLoad.Enabled = true;

        }

		/*!
          加载 hex 文件
		*/
		private void btn_app_Click(object sender, System.EventArgs e)
		{
            loadApp();
        }
        /*!
         * \brief 发送数据，连接设备
        */
        private void usbSendConnectData()
        {
            // Asks the port to look for the device only while it is not found; any exception from
            // the check is shown in a message box.
            if (!DeviceFounded)
            {
                try
                {
                    usb.ProductId = 1;
                    usb.VendorId = 0;
                    usb.CheckDevicePresent();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
            
        }
        /*!
         * \brief 开始升级 
        */
		private  void UFirmware()
		{

            // Without the device, reports this and starts a new detection instead of updating.
            if (!DeviceFounded)
            {
                MessageBox.Show("Not Found a Device！");
                usbSendConnectData();
                return;
            }
            if (FileLoaded)
			{
                // Sends a fixed preliminary packet, then resets every transfer counter and flag so
                // that a repeated update starts again from the information step.
                outPacket[0] = 0X00;
                outPacket[1] = 0x0f;
                outPacket[2] = 0X03;
                outPacket[3] = 0x88;
                outPacket[4] = 0X00;
                outPacket[5] = 0x88;
                outPacket[6] = 0xff;
                outPacket[7] = 0xff;
                usb.SpecifiedDevice.SendData(outPacket);
                start_update = 0;
                addSend = 0;
                progressBar1.Value = 0;
                updataStep = UPDATAENUM.get_device_infomation;
                request = REQENUM.get_information;
                waitAck = false;
                downLoadFail = false;
                timerCounter = 0;
                vectorStart = false;
                vectorBytesSended = 0;
                vector = 0;
                wait_count = 0;
                timer1.Enabled = true;
                DownLoad.Text = "Wait...";
                // Clearing dataReceived keeps an earlier reply from being taken as the answer to
                // the first request.
                dataReceived = false;
                
            }
            else
				System.Windows.Forms.MessageBox.Show("File not Load");
		}

        /*!
         * \brief 下载按钮
        */
        private void DownLoad_Click(object sender, System.EventArgs e)
		{
            // Ignores presses while timer1 runs, so an update in progress cannot be restarted.
            if (timer1.Enabled == true)
                return;
            if (FileLoaded)
			{
				UFirmware();
			}
        }


		/*!
			timer1.Tick：
			@brief 状态机处理
		*/
		private void timer1_Tick(object sender, System.EventArgs e)
		{
     
			// Start-up wait: the first 199 ticks (nominally 2 s at 10 ms) send nothing, except at
			// tick 100, which sends an information request when the reply count is not exactly 1
			// and then resets that count.
			start_update++;
            if (start_update < 200)
            {
                if (start_update == 100)
                {
                    if (packet_counter != 1)
                    {
                        outGetDviceInfomation();
                        packet_counter = 0;
                    }
                }
                return;
            }
			// Holding the counter above 200 keeps this wait from running again until UFirmware
			// resets it.
			start_update = 300;
			bool timeout = false;
			// While waitAck is set, a reply is judged against request; an accepted reply falls
			// through and sends the next step's packet in the same tick, while a rejected one
			// aborts.
			if(waitAck)
			{
				if(dataReceived)
				{
					dataReceived = false;
					timerCounter = 0;
					if(checkAck())
						timeout = false;
					else{
                        
                        
						timeout = true;
                    }
					waitAck = false;
				}
				else
				{
					// Without data, 20 ticks (nominally 200 ms) count as a timeout: the
					// information query is simply re-sent on the next tick, and any other command
					// ends the update with an err1 message.
					if(++timerCounter < 20) 
						return;
					timerCounter = 0;
					if(request == REQENUM.get_information)
					{
						waitAck = false;
						return;
					}
					else
					{
						DownLoad.Text = "Update";
						downLoadFail = true;
						timer1.Enabled = false;

                        if (request == REQENUM.start_updata)
                            MessageBox.Show("start updata err1");
                        else if (request == REQENUM.start_vector)
							MessageBox.Show("start vector err1");
						else if (request == REQENUM.get_result)
							MessageBox.Show("get result err1");
					}
						return;
				}
                
				// A reply that failed checkAck ends the update with an err2 message naming the
				// command.
				if(timeout)
				{
					DownLoad.Text = "Update";
					downLoadFail = true;
					timer1.Enabled = false;


                    if (request == REQENUM.start_updata)
                        MessageBox.Show("start updata err2");
                    else if(request == REQENUM.start_vector)
						MessageBox.Show("start vector err2");
					else if(request == REQENUM.get_result)
						MessageBox.Show("get result err2");
					timerCounter = 0;
					return;
				}

				
                
				
			}
			if(updataStep == UPDATAENUM.get_device_infomation)
			{
				outGetDviceInfomation();
				waitAck = true;
				timerCounter = 0;
				request = REQENUM.get_information;
			}
			else if(updataStep == UPDATAENUM.start_updata)
			{
				outStartSignal();
				waitAck = true;
				timerCounter = 0;
				request = REQENUM.start_updata;
			}
			
			else if(updataStep == UPDATAENUM.send_code)
			{
				// outCodeDate sends at most one packet per tick, and data packets wait for no
				// reply; once it reports the whole image sent, the result query goes out in the
				// same tick.
				if(outCodeDate())
				{
					outCheckResult();
					waitAck = true;
					timerCounter = 0;
					request = REQENUM.get_result;
					
					updataStep = UPDATAENUM.check_result;
				}
			}
			else if(updataStep == UPDATAENUM.check_result)
			{
				// Reached after the result reply was accepted: tells the device to run the
				// application and stops timer1.
				outExecutApp();
				vectorStart = false;
				downLoadFail = false;
				timer1.Enabled = false;
				FileLoaded = true;
				btn_app.Enabled = true;
                btn_boot.Enabled = true;
                DownLoad.Text = "Update";
                MessageBox.Show("Upgrade Complete");
                updataStep = UPDATAENUM.finsh;
 
            }
		}
		/*!
			@brief 因为同一时间内，只有一条命令，所以可能会用到不同的数据包，为了方便期间，要清理数据
		*/
		private void outCheckResult()
		{
			// As in the other senders, byte 0 stays 0x00, byte 1 holds the command and bytes 2 to
			// 32 are cleared; if the device is gone, the update stops with a message.
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.get_result;
			for(int i=2;i<33;i++)
				outPacket[i] = 0x00;
			if (usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
				DownLoad.Text = "Update";
				timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
			}
		}

		/*!
			@brief 获取设备信息
		*/
		private void outGetDviceInfomation()
		{
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.get_information;
			for(int i = 2;i < 33;i++)
				outPacket[i] = 0x00;
			if(usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
				DownLoad.Text = "Update";
				timer1.Enabled = false;
                timer2.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
		}
		/*!
			@brief 发送升级启动信号
		*/
		private void outStartSignal()
		{
			// The checksum is the UInt32 sum of the first max_add image bytes, 0xFF padding
			// included; length and checksum go out big-endian in bytes 2 to 5 and 6 to 9, so
			// max_add 2048 is sent as 00 00 08 00.
			checkSum = 0;
			for(int i = 0;i < max_add;i++)
				checkSum += BinBuffer[i];
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.start_updata;
                outPacket[2] = (byte)((max_add >> 24) & 0xff);
                outPacket[3] = (byte)((max_add >> 16) & 0xff);
                outPacket[4] = (byte)((max_add >> 8) & 0xff);
                outPacket[5] = (byte)(max_add & 0xff);
                outPacket[6] = (byte)((checkSum >> 24) & 0xff);
                outPacket[7] = (byte)((checkSum >> 16) & 0xff);
                outPacket[8] = (byte)((checkSum >> 8) & 0xff);
                outPacket[9] = (byte)(checkSum & 0xff);
                for (int i = 10; i < 33; i++)
                    outPacket[i] = 0x00;
            if (usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
				DownLoad.Text = "Update";
				timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
			}
		}
		/*!
			@brief 发送执行应用程序信号
		*/
		private void outExecutApp()
		{
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.execute_application;
			for(int i=2;i<33;i++)
				outPacket[i] = 0x00;
			if(usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
				DownLoad.Text = "Update";
				timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
			}

		}

		/*!
			@brief 检测发送命令对应的回应
		*/
		private Boolean checkAck()
		{
			// Runs the check that matches request; accepted information and start replies advance
			// updataStep, an accepted chunk header sets vectorStart and zeroes the chunk's sent
			// count, and get_result only reports success.
			Boolean result = false;
			if(request == REQENUM.get_information)
			{
				if(checkDeviceInformationACK())
				{
					updataStep = UPDATAENUM.start_updata;
					result = true;
				}
				else
					result = false;
			}
			else if(request == REQENUM.start_updata)
			{
				if(checkStartAck())
				{
					updataStep = UPDATAENUM.send_code;
					result = true;
				}
				else
					result = false;
			}
			else if(request == REQENUM.start_vector)
			{
				if(checkVectorACK())
				{
					result = true;
					vectorStart = true;
					vectorBytesSended = 0;
				}
			}
			else if(request == REQENUM.get_result)
			{
				if(checkResultACK())
				{
					result = true;
				}
			}
			return result;
		}


		private Boolean checkResultACK()
		{
			int i = 0;
			// Accepted only when byte 1 echoes the get_result command and byte 2 is 0x01.
			if(inPacket[1] != (byte)REQENUM.get_result)
				i++;
			if(inPacket[2] != 0x01)
				i++;
			if(i == 0) 
				return true;
			return false;
		}
		/*!
			@brief 校验设备信息应答
		*/
		private Boolean checkDeviceInformationACK()
		{
			int i=0;
			if(inPacket[1] != (byte)REQENUM.get_information)
				i++;
			/*!
				第一字节是命令号，第二字节为设备类型
			*/
			if(inPacket[2] == 0x00 || inPacket[2] == 0xff)
				i++;
            else {
                // Byte 2 is the boot version in tenths: 0x0E (14) shows as 1.4 and 0x0B (11) as
                // 1.1; any value above 10, both of these included, sets is_encrypt.
                if (inPacket[2] > 10)
                    is_encrypt = true;
                else
                    is_encrypt = false;
                lb_verson.Text = "Boot Version:" + (inPacket[2] / 10).ToString() + "." + (inPacket[2] % 10).ToString();
 
            }

			// Accepted only for version bytes 0x0E or 0x0B followed by 0x55 in bytes 3, 4 and 5.
			if(inPacket[2] != 0X0E && inPacket[2] != 0X0B)
				return false;
			/*!
				第三到五字节为设备型号{0X55,0X55,0X55}
			*/
            if(inPacket[3] == 0x55 && inPacket[4] == 0x55 && inPacket[5] == 0x55)
            {
                return true;
            }
			return false;
		}
		/*!
			@brief 启动升级信号应答
		*/
		private Boolean checkStartAck()
		{
			// The device must echo all 33 bytes of the start packet, length and checksum included.
			int i = 0;
			for(int j=0;j<33;j++)
			{
				if(inPacket[j] != outPacket[j])
					i++;
			}
			if(i == 0) 
				return true;
			return false;
		}

		private Boolean checkVectorACK()
		{
			// The device must echo bytes 0 to 7 of the chunk header and set byte 8 to 0x01.
			int i = 0;
			for(int j=0;j<8;j++)
			{
				if(inPacket[j] != outPacket[j])
					i++;
			}
			if(inPacket[8] != 0x01)
				i++;
			if(i == 0) 
				return true;
			return false;
		}

		private Boolean outCodeDate()
		{
            // Without an accepted header for the current chunk, this sends one and waits for its
            // reply; otherwise it sends a data packet, and after a chunk's last packet it idles 5
            // ticks before the next header.
            if (!vectorStart)
            {
                outVectorStart();
                waitAck = true;
                timerCounter = 0;
                request = REQENUM.start_vector;
            }
            else
            {
                if (vectorDelay == 0)
                {
                    if (outVectorCode())
                    {
                        // The next chunk starts where this one ended.
                        vector = addSend;
                        vectorBytesSended = 0;
                        vectorDelay = 5;
                    }
                }
                else
                {
                    if (vectorDelay > 0)
                        vectorDelay--;
                    if (vectorDelay == 0)
                        vectorStart = false;
                }
            }

           
            // Progress in percent from the bytes sent, e.g. 1550 of 3072 gives 50; after a
            // successful parse max_add is at least 1024, so the division is defined.
            int pro = (addSend * 100) / (max_add);
            if (pro > 100)
                pro = 100;
            progressBar1.Value = pro;
            // Once every padded byte has been sent, vector is zeroed for a later update and the
            // caller moves on.
            if ( addSend >= max_add)
            {
                vector = 0;
                return true;
            }
			return false;
		}
		/*!
			@brief 主机发送要传输的数据的数据地址和数据长度
		*/
		private void outVectorStart()
		{
			// Chunk length is 1024 or the remainder; since max_add and each chunk start are
			// multiples of 1024, every chunk is 1024. The 4-byte start offset and 2-byte length go
			// out big-endian in bytes 2 to 7.
			if(max_add-vector >= 1024)
			{
				vectorBytes = 1024;
			}
			else
			{
				vectorBytes = max_add-vector;
			}
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.start_vector;
			outPacket[2] = (byte)((vector >> 24) & 0xff);
			outPacket[3] = (byte)((vector >> 16) & 0xff);
			outPacket[4] = (byte)((vector >> 8) & 0xff);
			outPacket[5] = (byte)((vector) & 0xff);
			outPacket[6] = (byte)((vectorBytes>>8));
			outPacket[7] = (byte)((vectorBytes&0xff));
			for(int i=8;i<33;i++)
				outPacket[i] = 0x00;

			if(usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
			}
		}

		private Boolean outVectorCode()
		{
			outPacket[0] = 0x00;
			outPacket[1] = (byte)REQENUM.send_code;
			// Fills bytes 2 to 32 with up to 31 image bytes and zero-pads the rest, so a 1024-byte
			// chunk takes 34 packets, the last carrying one byte; returns true when the chunk is
			// complete.
			for(int i=0;i<31;i++)
			{
				if(vectorBytesSended < vectorBytes) 
				{
					outPacket[i+2] = BinBuffer[addSend];
					vectorBytesSended++;
					addSend++;
				}
				else
					outPacket[i+2] = 0x00;
			}
			if(usb.SpecifiedDevice != null)
			{
				usb.SpecifiedDevice.SendData(outPacket);
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
			}
			return (vectorBytesSended == vectorBytes);
		}


		/*!
			@brief 将hex文件转为bin文件
		*/
		private byte[]  ConvertToBin(string HexFile)
		{
			// Parses Intel HEX records into a 128 KiB image pre-filled with 0xFF, where offset 0
			// is address 0x08004000; only type 4 (upper 16 address bits) and type 0 (data) records
			// are used, and record checksums are skipped without being checked.
			int cp =0;
			int recordLength = 0;
			int recordType = 0;
			int addr = 0;
			int recordEnd;
			int addrs = 0;
			byte[] bin = new byte[128*1024];
			string hex ;
			max_add = 0;
			for(int i=0;i<128*1024;i++)
			{
				bin[i] = 0xff;
			}
			// Text that does not start with ':' is rejected with FileLoaded false.
			if(HexFile[cp] != ':')
			{
				MessageBox.Show("Err hex");
				FileLoaded = false;
				return bin;
			}
			while(cp < HexFile.Length)
			{
				// Characters between records are skipped one at a time by the cp++ below until the
				// next ':'.
				if(HexFile[cp] == ':')
				{
					cp ++;
					hex = HexFile.Substring(cp,2);
					recordLength = Int32.Parse(hex,System.Globalization.NumberStyles.HexNumber);
					cp += 2;

					hex = HexFile.Substring(cp,4);
					addr = Int32.Parse(hex,System.Globalization.NumberStyles.HexNumber);
					cp += 4;
					hex=HexFile.Substring(cp,2);
					recordType = Int32.Parse(hex,System.Globalization.NumberStyles.HexNumber);
					cp += 2;
					// Type 4 example: data 0800 sets addrs to 0x08000000, so a data record at
					// 0x4010 lands at offset 0x10.
					if(recordType == 4)
					{
						hex = HexFile.Substring(cp,4);
						addrs = Int32.Parse(hex,System.Globalization.NumberStyles.HexNumber);
						addrs<<=16;
						cp += 4;
					}
					else if(recordType == 0)
					{
						for(int j=0;j<recordLength;j++)
						{
							hex= HexFile.Substring(cp,2);
							cp += 2;
							// Any data byte below 0x08004000 aborts the whole parse with
							// FileLoaded false.
							if(addrs + addr < 0x08004000)
							{
								MessageBox.Show("Not STM32 Hex File");
								FileLoaded = false;
								return bin;
							}
							bin[addrs+addr-0x08004000] = (Byte)Int32.Parse(hex,System.Globalization.NumberStyles.HexNumber);
							addr ++;
						}
						hex = HexFile.Substring(cp,2);
						cp += 2;
						// max_add ends up as the highest end offset of any data record.
						recordEnd = addrs+addr-0x08004000;
						if(max_add <= recordEnd)
							max_add = recordEnd;
					}
				}
				cp ++;
			}
            lb_verson.Text = "file length:" + max_add.ToString();
			// Pads the length up to the next multiple of 1024: 1500 becomes 2048, and an exact
			// multiple such as 2048 still gains 1024 and becomes 3072; above 110 KiB (112640) the
			// image is refused.
			max_add += 1024-(max_add%1024);
			if(max_add > 110*1024)
			{
				MessageBox.Show("hex length Err!");
				FileLoaded = false;
				return bin;
			}
			addr = 0;
			FileLoaded = true;
			return bin;
		}


		/// <summary>
		/// Formats a byte as two uppercase hex digits: 171 gives 'A' (171/16=10) and 'B'
		/// (171%16=11), so "AB".
		/// </summary>
		private string ConvertToHex(byte data)
		{
			char hexHr,hexLr;
			string hex = null;

			hexHr= hexchar[data/16];
			hexLr = hexchar[data%16];
			hex += hexHr.ToString();
			hex += hexLr.ToString();
			return hex;
			
		}


		private void FormLoader_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{

		}

        /// <summary>
        /// Same as loadApp but uses the .loader.hex resource and sets isBootupdate; the buttons
        /// then offer the application image instead.
        /// </summary>
        private void btn_boot_Click(object sender, EventArgs e)
        {
            System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = assm.GetName().Name + ".loader.hex";
            System.IO.Stream s = assm.GetManifestResourceStream(resourceName);
            System.IO.StreamReader rd = new System.IO.StreamReader(s);
            string fileText = rd.ReadToEnd();
            rd.Close();
            /*!
            解码 hex文件
            */
            BinBuffer = ConvertToBin(fileText);
            isBootupdate = true;

            btn_boot.Enabled = false;
            btn_app.Enabled = true;
            DownLoad.Enabled = true;

        }

        /// <summary>
        /// Queries device information once after the specified device arrives: 100 ticks (nominally
        /// 0.5 s at 5 ms) after arrival it sends the request and parks getinfo at 200. A reply
        /// arriving before that stops the timer and clears the label without a check; a reply after
        /// it is checked, which stops the timer on success, while a failed one leaves the timer
        /// running with no second request.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            if (dataReceived)
            {
                dataReceived = false;
                lb_verson.Text = inPacket[2].ToString();
                if (getinfo < 100)
                {
                    timer2.Enabled = false;
                    getinfo = 0;
                    lb_verson.Text = "";
                }
                else
                {
                    if (checkDeviceInformationACK())
                    {
                        timer2.Enabled = false;
                    }
                }
            }
            if (getinfo < 100)
                getinfo++;
            else if(getinfo == 100)
            {
                outGetDviceInfomation();
                getinfo = 200;
            }
        }

        private void FormLoader_Shown(object sender, EventArgs e)
        {
            // Loads the application image as soon as the window is first shown, so Update is ready
            // without pressing a load button.
            loadApp();
        }

        private void FormLoader_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout; timer1 ticks every 10 ms and timer2 every 5 ms, which sets
        /// the time scale of the tick counts used elsewhere. Both file-load buttons start hidden,
        /// and Update starts disabled until an image is loaded.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.DownLoad = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.btn_app = new System.Windows.Forms.Button();
            this.PacketCounter = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btn_boot = new System.Windows.Forms.Button();
            this.lb_verson = new System.Windows.Forms.Label();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(11, 65);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(350, 22);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 0;
            // 
            // DownLoad
            // 
            this.DownLoad.Enabled = false;
            this.DownLoad.Location = new System.Drawing.Point(290, 10);
            this.DownLoad.Margin = new System.Windows.Forms.Padding(2);
            this.DownLoad.Name = "DownLoad";
            this.DownLoad.Size = new System.Drawing.Size(71, 26);
            this.DownLoad.TabIndex = 2;
            this.DownLoad.Text = "Update";
            this.DownLoad.UseVisualStyleBackColor = true;
            this.DownLoad.Click += new System.EventHandler(this.DownLoad_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(11, 40);
            this.textBox1.Margin = new System.Windows.Forms.Padding(2);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(233, 21);
            this.textBox1.TabIndex = 5;
            // 
            // btn_app
            // 
            this.btn_app.Location = new System.Drawing.Point(151, 11);
            this.btn_app.Margin = new System.Windows.Forms.Padding(2);
            this.btn_app.Name = "btn_app";
            this.btn_app.Size = new System.Drawing.Size(93, 26);
            this.btn_app.TabIndex = 6;
            this.btn_app.Text = "Load App File";
            this.btn_app.UseVisualStyleBackColor = true;
            this.btn_app.Visible = false;
            this.btn_app.Click += new System.EventHandler(this.btn_app_Click);
            // 
            // PacketCounter
            // 
            this.PacketCounter.Location = new System.Drawing.Point(248, 39);
            this.PacketCounter.Margin = new System.Windows.Forms.Padding(2);
            this.PacketCounter.Name = "PacketCounter";
            this.PacketCounter.Size = new System.Drawing.Size(115, 21);
            this.PacketCounter.TabIndex = 7;
            // 
            // timer1
            // 
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // btn_boot
            // 
            this.btn_boot.Location = new System.Drawing.Point(11, 10);
            this.btn_boot.Margin = new System.Windows.Forms.Padding(2);
            this.btn_boot.Name = "btn_boot";
            this.btn_boot.Size = new System.Drawing.Size(118, 26);
            this.btn_boot.TabIndex = 8;
            this.btn_boot.Text = "Load Boot file";
            this.btn_boot.UseVisualStyleBackColor = true;
            this.btn_boot.Visible = false;
            this.btn_boot.Click += new System.EventHandler(this.btn_boot_Click);
            // 
            // lb_verson
            // 
            this.lb_verson.AutoSize = true;
            this.lb_verson.Location = new System.Drawing.Point(22, 95);
            this.lb_verson.Name = "lb_verson";
            this.lb_verson.Size = new System.Drawing.Size(0, 12);
            this.lb_verson.TabIndex = 9;
            // 
            // timer2
            // 
            this.timer2.Interval = 5;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(314, 99);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 12);
            this.label1.TabIndex = 10;
            this.label1.Text = "No Game";
            // 
            // FormLoader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(372, 114);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lb_verson);
            this.Controls.Add(this.btn_boot);
            this.Controls.Add(this.PacketCounter);
            this.Controls.Add(this.btn_app);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.DownLoad);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(392, 157);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(392, 157);
            this.Name = "FormLoader";
            this.Text = "MC3000 V1.25";
            this.Load += new System.EventHandler(this.FormLoader_Load);
            this.Shown += new System.EventHandler(this.FormLoader_Shown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FormLoader_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
        /*!
			@class Program

			@brief Program升级程序
		*/
    internal static class Program
    {
       
        /// <summary>
        /// Runs the loader form on a single-threaded apartment thread, as Windows Forms requires;
        /// the process ends when the form closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            Application.Run(new FormLoader());
        }
    }
}
