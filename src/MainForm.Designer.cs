namespace MelmeVo
{
	partial class MainForm
	{
		/// <summary>
		/// Designer variable used to keep track of non-visual components.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.IO.FileSystemWatcher fileSystemWatcher1;
		private System.Windows.Forms.CheckBox chkSlowUpdate;
		private System.ComponentModel.BackgroundWorker bwUpdatePic;
		private System.Windows.Forms.Label lblTime;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Button btnDisconnect;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Label lblError;
		private System.Windows.Forms.Label lblDev;
		private System.Windows.Forms.ProgressBar progressBar2;
		private System.Windows.Forms.Label lblStep2Res;
		private System.Windows.Forms.Button btnUpdate;
		private System.Windows.Forms.ComboBox tcbPorts;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.GroupBox step2;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label lblChoose;
		private System.Windows.Forms.Button btnOpen;
		private System.Windows.Forms.Label lblStep1Res;
		private System.Windows.Forms.GroupBox step1;
		
		/// <summary>
		/// Disposes resources used by the form.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.step1 = new System.Windows.Forms.GroupBox();
			this.lblDev = new System.Windows.Forms.Label();
			this.lblStep1Res = new System.Windows.Forms.Label();
			this.btnOpen = new System.Windows.Forms.Button();
			this.lblChoose = new System.Windows.Forms.Label();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.chkSlowUpdate = new System.Windows.Forms.CheckBox();
			this.step2 = new System.Windows.Forms.GroupBox();
			this.btnDisconnect = new System.Windows.Forms.Button();
			this.lblStep2Res = new System.Windows.Forms.Label();
			this.tcbPorts = new System.Windows.Forms.ComboBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.btnUpdate = new System.Windows.Forms.Button();
			this.progressBar2 = new System.Windows.Forms.ProgressBar();
			this.lblError = new System.Windows.Forms.Label();
			this.btnExit = new System.Windows.Forms.Button();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.lblTime = new System.Windows.Forms.Label();
			this.bwUpdatePic = new System.ComponentModel.BackgroundWorker();
			this.fileSystemWatcher1 = new System.IO.FileSystemWatcher();
			this.step1.SuspendLayout();
			this.step2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).BeginInit();
			this.SuspendLayout();
			// 
			// step1
			// 
			this.step1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.step1.Controls.Add(this.lblDev);
			this.step1.Controls.Add(this.lblStep1Res);
			this.step1.Controls.Add(this.btnOpen);
			this.step1.Controls.Add(this.lblChoose);
			this.step1.Location = new System.Drawing.Point(12, 152);
			this.step1.Name = "step1";
			this.step1.Size = new System.Drawing.Size(443, 91);
			this.step1.TabIndex = 1;
			this.step1.TabStop = false;
			this.step1.Text = "Шаг 2";
			// 
			// lblDev
			// 
			this.lblDev.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lblDev.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblDev.Location = new System.Drawing.Point(6, 67);
			this.lblDev.Name = "lblDev";
			this.lblDev.Size = new System.Drawing.Size(336, 18);
			this.lblDev.TabIndex = 2;
			// 
			// lblStep1Res
			// 
			this.lblStep1Res.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lblStep1Res.ForeColor = System.Drawing.Color.LimeGreen;
			this.lblStep1Res.Location = new System.Drawing.Point(6, 44);
			this.lblStep1Res.Name = "lblStep1Res";
			this.lblStep1Res.Size = new System.Drawing.Size(336, 18);
			this.lblStep1Res.TabIndex = 2;
			// 
			// btnOpen
			// 
			this.btnOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOpen.Enabled = false;
			this.btnOpen.Location = new System.Drawing.Point(348, 11);
			this.btnOpen.Name = "btnOpen";
			this.btnOpen.Size = new System.Drawing.Size(85, 23);
			this.btnOpen.TabIndex = 1;
			this.btnOpen.Text = "Выбрать";
			this.btnOpen.UseVisualStyleBackColor = true;
			this.btnOpen.Click += new System.EventHandler(this.BtnOpenClick);
			// 
			// lblChoose
			// 
			this.lblChoose.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lblChoose.Location = new System.Drawing.Point(6, 16);
			this.lblChoose.Name = "lblChoose";
			this.lblChoose.Size = new System.Drawing.Size(336, 18);
			this.lblChoose.TabIndex = 0;
			this.lblChoose.Text = "Выбрать файл прошивки";
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "Файлы обновления прошивки Zalnotec (*.vzh)|*.vzh";
			// 
			// chkSlowUpdate
			// 
			this.chkSlowUpdate.Location = new System.Drawing.Point(10, 40);
			this.chkSlowUpdate.Name = "chkSlowUpdate";
			this.chkSlowUpdate.Size = new System.Drawing.Size(252, 24);
			this.chkSlowUpdate.TabIndex = 6;
			this.chkSlowUpdate.Text = "Медленное обновление";
			this.toolTip1.SetToolTip(this.chkSlowUpdate, "Медленное обновление занимает больше времени, но вероятность сбоя в процессе обновления заметно меньше.\r\nПрименяется если при обычном обновлении регулярно происходят сбои.");
			this.chkSlowUpdate.UseVisualStyleBackColor = true;
			// 
			// step2
			// 
			this.step2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.step2.Controls.Add(this.chkSlowUpdate);
			this.step2.Controls.Add(this.btnDisconnect);
			this.step2.Controls.Add(this.lblStep2Res);
			this.step2.Controls.Add(this.tcbPorts);
			this.step2.Controls.Add(this.btnConnect);
			this.step2.Controls.Add(this.label1);
			this.step2.Location = new System.Drawing.Point(12, 37);
			this.step2.Name = "step2";
			this.step2.Size = new System.Drawing.Size(443, 109);
			this.step2.TabIndex = 2;
			this.step2.TabStop = false;
			this.step2.Text = "Шаг 1";
			// 
			// btnDisconnect
			// 
			this.btnDisconnect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnDisconnect.Location = new System.Drawing.Point(319, 40);
			this.btnDisconnect.Margin = new System.Windows.Forms.Padding(0);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Padding = new System.Windows.Forms.Padding(1, 0, 0, 0);
			this.btnDisconnect.Size = new System.Drawing.Size(23, 23);
			this.btnDisconnect.TabIndex = 5;
			this.btnDisconnect.Text = "X";
			this.btnDisconnect.UseVisualStyleBackColor = true;
			this.btnDisconnect.Visible = false;
			this.btnDisconnect.Click += new System.EventHandler(this.BtnDisconnectClick);
			// 
			// lblStep2Res
			// 
			this.lblStep2Res.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lblStep2Res.Location = new System.Drawing.Point(6, 76);
			this.lblStep2Res.Name = "lblStep2Res";
			this.lblStep2Res.Size = new System.Drawing.Size(427, 18);
			this.lblStep2Res.TabIndex = 4;
			// 
			// tcbPorts
			// 
			this.tcbPorts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.tcbPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.tcbPorts.FormattingEnabled = true;
			this.tcbPorts.Location = new System.Drawing.Point(348, 13);
			this.tcbPorts.Name = "tcbPorts";
			this.tcbPorts.Size = new System.Drawing.Size(85, 21);
			this.tcbPorts.TabIndex = 3;
			this.tcbPorts.SelectedIndexChanged += new System.EventHandler(this.TcbPortsSelectedIndexChanged);
			// 
			// btnConnect
			// 
			this.btnConnect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnConnect.Location = new System.Drawing.Point(348, 40);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(85, 23);
			this.btnConnect.TabIndex = 2;
			this.btnConnect.Text = "Соединиться";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new System.EventHandler(this.BtnConnectClick);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(6, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(336, 18);
			this.label1.TabIndex = 0;
			this.label1.Text = "Подключить устройство и выбрать COM порт";
			// 
			// btnUpdate
			// 
			this.btnUpdate.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnUpdate.Enabled = false;
			this.btnUpdate.Location = new System.Drawing.Point(89, 320);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(144, 23);
			this.btnUpdate.TabIndex = 3;
			this.btnUpdate.Text = "Обновить прошивку";
			this.btnUpdate.UseVisualStyleBackColor = true;
			this.btnUpdate.Click += new System.EventHandler(this.BtnUpdateClick);
			// 
			// progressBar2
			// 
			this.progressBar2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar2.Location = new System.Drawing.Point(8, 282);
			this.progressBar2.Name = "progressBar2";
			this.progressBar2.Size = new System.Drawing.Size(447, 23);
			this.progressBar2.TabIndex = 5;
			this.progressBar2.Click += new System.EventHandler(this.ProgressBar2Click);
			// 
			// lblError
			// 
			this.lblError.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lblError.ForeColor = System.Drawing.Color.Red;
			this.lblError.Location = new System.Drawing.Point(12, 261);
			this.lblError.Name = "lblError";
			this.lblError.Size = new System.Drawing.Size(319, 18);
			this.lblError.TabIndex = 4;
			// 
			// btnExit
			// 
			this.btnExit.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnExit.Location = new System.Drawing.Point(256, 320);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(144, 23);
			this.btnExit.TabIndex = 3;
			this.btnExit.Text = "Выход";
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.BtnExitClick);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1500;
			this.timer1.Tick += new System.EventHandler(this.Timer1Tick);
			// 
			// lblTime
			// 
			this.lblTime.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblTime.Location = new System.Drawing.Point(349, 261);
			this.lblTime.Name = "lblTime";
			this.lblTime.Size = new System.Drawing.Size(100, 18);
			this.lblTime.TabIndex = 6;
			this.lblTime.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// bwUpdatePic
			// 
			this.bwUpdatePic.WorkerReportsProgress = true;
			this.bwUpdatePic.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BwUpdatePicDoWork);
			this.bwUpdatePic.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BwUpdatePicProgressChanged);
			this.bwUpdatePic.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BwUpdatePicRunWorkerCompleted);
			// 
			// fileSystemWatcher1
			// 
			this.fileSystemWatcher1.EnableRaisingEvents = true;
			this.fileSystemWatcher1.SynchronizingObject = this;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(461, 365);
			this.Controls.Add(this.lblTime);
			this.Controls.Add(this.lblError);
			this.Controls.Add(this.progressBar2);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.btnUpdate);
			this.Controls.Add(this.step2);
			this.Controls.Add(this.step1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MelmeVo v1.1";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainFormFormClosed);
			this.Load += new System.EventHandler(this.MainFormLoad);
			this.step1.ResumeLayout(false);
			this.step2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
