/*
 * Runs a tray window that polls a flight simulator link (fs) into an aircraft state (craft) and
 * reports it to a web service (html). fMain_Load reads the options, opens both links and starts
 * timerRead. Each read tick reads the simulator, follows engine start, liftoff, touchdown and
 * engine stop, and sends a record when the link raises an alarm or doSend is set. timerSend and
 * timerNote only set doSend and doNote, which the next read tick consumes, so all network work
 * runs inside timerRead_Tick. setTray redraws icons and status only when the fsok/htok/online/fly
 * snapshot differs from the links' current values.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace galvovia
{
	public class fMain : Form
	{
		private System.ComponentModel.IContainer components;
		private NotifyIcon tray;
		private Timer timerRead;
		private ListView lstMsg;
		private ColumnHeader text;
		private ColumnHeader time;
		private ImageList imgList;
		private Label iCraft;
		private Label iRoute;
		private TableLayoutPanel tbLayout;
		private Label label1;
		private Label label2;
		private Label iBoard;
		private Label iFromTo;
		private Label iStatus;
		private TableLayoutPanel tbLayStat;
		private Timer timerSend;
		private Timer timerNote;
		public CheckBox chSound;
		public CheckBox chWarn;
		public TextBox stUser;
		private Label label4;
		private Label label5;
		public TextBox stPass;
		private Button btOk;
		private Label iTouch;
		private Panel panel1;
		private ContextMenuStrip ctxMenuTray;
		private ToolStripMenuItem mnShow;
		private ToolStripSeparator toolStripMenuItem1;
		private ToolStripMenuItem mnExit;
		private ToolStripMenuItem mnDebug;
		private PictureBox imFS;
		private PictureBox imOnline;
		private PictureBox imHTML;
		private PictureBox imgLogo;
		private TableLayoutPanel tableLayoutPanel1;
		private ContextMenuStrip ctxMenuForm;
		private ToolStripMenuItem mnHideF;
		private ToolStripMenuItem mnDebugF;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripMenuItem mnExitF;

		/// <summary>
		/// Created in fMain_Load, so handlers that can fire earlier must check it for null.
		/// </summary>
		public static Opt opt;
		private FS fs;
		private Craft craft;
		private HTML html;
		/// <summary>
		/// Value whose logo is on screen; starting empty makes the first successful send with a
		/// value load a logo.
		/// </summary>
		private string vac = string.Empty;
		private bool online; // =true online to VATSIM
		private bool fsok;	// =true connect to FS
		private bool htok;	// =true connect to html
		/// <summary>
		/// Holds the previous tick's engine state, set at the end of each tick, so comparing it
		/// with craft.engine finds the start and stop edges.
		/// </summary>
		private bool engine;	// =true engine ok
		/// <summary>
		/// Set at liftoff and cleared at engine stop; fs.Process receives its negation.
		/// </summary>
		private bool takeoff = false;	// =true take off
		private bool fly;	// =true register online flight
		/// <summary>
		/// Set by timerSend and consumed by the next read tick.
		/// </summary>
		private bool doSend;	// =true new record
		/// <summary>
		/// Set by timerNote; lets a not-registered warning appear at most once per note interval.
		/// </summary>
		private bool doNote = false;
		/// <summary>
		/// Set on every tick after a takeoff that finds the aircraft on the ground and cleared on
		/// any other tick; touchdown is reported only once its alarm is raised.
		/// </summary>
		private DParam alarmLand = new DParam(cmn.delLand);
		/// <summary>
		/// The program's own ground state, separate from craft.ground; starting true lets the first
		/// liftoff with engines running report Airborne.
		/// </summary>
		private bool ground = true;
		/// <summary>
		/// Height without the log list; debug mode adds 278 pixels.
		/// </summary>
		private int FormHeight = 290;
		/// <summary>
		/// False after a failing tick, which makes the tick log Msg as an error.
		/// </summary>
		private bool result;

		// Under Mono each change of ShowInTaskbar re-creates the window, which then comes back
		// without its controls; there the taskbar setting is left alone.
		private new bool ShowInTaskbar
		{
			get { return base.ShowInTaskbar; }
			set { if (Type.GetType("Mono.Runtime") == null) base.ShowInTaskbar = value; }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fMain));
			tableLayoutPanel1 = new TableLayoutPanel();
			imOnline = new PictureBox();
			chSound = new CheckBox();
			chWarn = new CheckBox();
			label4 = new Label();
			imFS = new PictureBox();
			stUser = new TextBox();
			imHTML = new PictureBox();
			stPass = new TextBox();
			label5 = new Label();
			tray = new NotifyIcon(components);
			ctxMenuTray = new ContextMenuStrip(components);
			mnShow = new ToolStripMenuItem();
			mnDebug = new ToolStripMenuItem();
			toolStripMenuItem1 = new ToolStripSeparator();
			mnExit = new ToolStripMenuItem();
			timerRead = new Timer(components);
			lstMsg = new ListView();
			time = new ColumnHeader();
			text = new ColumnHeader();
			imgList = new ImageList(components);
			iCraft = new Label();
			iRoute = new Label();
			tbLayStat = new TableLayoutPanel();
			iStatus = new Label();
			tbLayout = new TableLayoutPanel();
			iBoard = new Label();
			label1 = new Label();
			label2 = new Label();
			iFromTo = new Label();
			timerSend = new Timer(components);
			timerNote = new Timer(components);
			btOk = new Button();
			iTouch = new Label();
			panel1 = new Panel();
			imgLogo = new PictureBox();
			ctxMenuForm = new ContextMenuStrip(components);
			mnHideF = new ToolStripMenuItem();
			mnDebugF = new ToolStripMenuItem();
			toolStripSeparator1 = new ToolStripSeparator();
			mnExitF = new ToolStripMenuItem();
			tableLayoutPanel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)imOnline).BeginInit();
			((System.ComponentModel.ISupportInitialize)imFS).BeginInit();
			((System.ComponentModel.ISupportInitialize)imHTML).BeginInit();
			ctxMenuTray.SuspendLayout();
			tbLayout.SuspendLayout();
			panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)imgLogo).BeginInit();
			ctxMenuForm.SuspendLayout();
			SuspendLayout();
			//
			// tableLayoutPanel1
			//
			tableLayoutPanel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			tableLayoutPanel1.AutoSize = true;
			tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			tableLayoutPanel1.BackColor = Color.Transparent;
			tableLayoutPanel1.ColumnCount = 5;
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
			tableLayoutPanel1.Controls.Add(imOnline, 3, 0);
			tableLayoutPanel1.Controls.Add(chSound, 4, 1);
			tableLayoutPanel1.Controls.Add(chWarn, 4, 2);
			tableLayoutPanel1.Controls.Add(label4, 0, 1);
			tableLayoutPanel1.Controls.Add(imFS, 2, 0);
			tableLayoutPanel1.Controls.Add(stUser, 1, 1);
			tableLayoutPanel1.Controls.Add(imHTML, 1, 0);
			tableLayoutPanel1.Controls.Add(stPass, 1, 2);
			tableLayoutPanel1.Controls.Add(label5, 0, 2);
			tableLayoutPanel1.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
			tableLayoutPanel1.Location = new Point(6, 2);
			tableLayoutPanel1.Margin = new Padding(3, 0, 3, 0);
			tableLayoutPanel1.Name = "tableLayoutPanel1";
			tableLayoutPanel1.RowCount = 3;
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.Size = new Size(330, 66);
			tableLayoutPanel1.TabIndex = 10;
			//
			// imOnline
			//
			imOnline.Anchor = AnchorStyles.None;
			imOnline.Image = Properties.Resources.err;
			imOnline.Location = new Point(213, 0);
			imOnline.Margin = new Padding(0);
			imOnline.Name = "imOnline";
			imOnline.Size = new Size(16, 16);
			imOnline.TabIndex = 12;
			imOnline.TabStop = false;
			//
			// chSound
			//
			chSound.AutoSize = true;
			chSound.CheckAlign = ContentAlignment.MiddleRight;
			chSound.Dock = DockStyle.Right;
			chSound.Location = new Point(265, 19);
			chSound.Name = "chSound";
			chSound.Padding = new Padding(0, 0, 1, 0);
			chSound.Size = new Size(62, 19);
			chSound.TabIndex = 4;
			chSound.Text = "Sound";
			chSound.UseVisualStyleBackColor = true;
			chSound.CheckedChanged += new EventHandler(chSound_CheckedChanged);
			//
			// chWarn
			//
			chWarn.AutoSize = true;
			chWarn.CheckAlign = ContentAlignment.MiddleRight;
			chWarn.Dock = DockStyle.Right;
			chWarn.Location = new Point(251, 44);
			chWarn.Name = "chWarn";
			chWarn.Padding = new Padding(0, 0, 1, 0);
			chWarn.RightToLeft = RightToLeft.No;
			chWarn.Size = new Size(76, 19);
			chWarn.TabIndex = 5;
			chWarn.Text = "Warning";
			chWarn.UseVisualStyleBackColor = true;
			chWarn.CheckedChanged += new EventHandler(chWarn_CheckedChanged);
			//
			// label4
			//
			label4.AutoSize = true;
			label4.Location = new Point(1, 21);
			label4.Margin = new Padding(1, 5, 0, 0);
			label4.Name = "label4";
			label4.Size = new Size(42, 15);
			label4.TabIndex = 4;
			label4.Text = "Login";
			//
			// imFS
			//
			imFS.Anchor = AnchorStyles.None;
			imFS.Image = Properties.Resources.err;
			imFS.Location = new Point(155, 0);
			imFS.Margin = new Padding(0);
			imFS.Name = "imFS";
			imFS.Size = new Size(16, 16);
			imFS.TabIndex = 6;
			imFS.TabStop = false;
			//
			// stUser
			//
			tableLayoutPanel1.SetColumnSpan(stUser, 3);
			stUser.Location = new Point(83, 18);
			stUser.Margin = new Padding(3, 2, 3, 2);
			stUser.MaxLength = 30;
			stUser.Name = "stUser";
			stUser.Size = new Size(160, 21);
			stUser.TabIndex = 2;
			stUser.Text = "pilot@mail.example";
			//
			// imHTML
			//
			imHTML.Anchor = AnchorStyles.None;
			imHTML.Image = Properties.Resources.err;
			imHTML.Location = new Point(97, 0);
			imHTML.Margin = new Padding(0);
			imHTML.Name = "imHTML";
			imHTML.Size = new Size(16, 16);
			imHTML.TabIndex = 12;
			imHTML.TabStop = false;
			//
			// stPass
			//
			tableLayoutPanel1.SetColumnSpan(stPass, 3);
			stPass.Location = new Point(83, 43);
			stPass.Margin = new Padding(3, 2, 3, 2);
			stPass.MaxLength = 25;
			stPass.Name = "stPass";
			stPass.PasswordChar = '*';
			stPass.Size = new Size(160, 21);
			stPass.TabIndex = 3;
			//
			// label5
			//
			label5.AutoSize = true;
			label5.Location = new Point(1, 46);
			label5.Margin = new Padding(1, 5, 0, 0);
			label5.Name = "label5";
			label5.Size = new Size(63, 15);
			label5.TabIndex = 5;
			label5.Text = "Password";
			//
			// tray
			//
			tray.ContextMenuStrip = ctxMenuTray;
			tray.Icon = (Icon)resources.GetObject("tray.Icon");
			tray.Text = "FS Agent";
			tray.Visible = true;
			tray.MouseDoubleClick += new MouseEventHandler(tray_MouseDoubleClick);
			//
			// ctxMenuTray
			//
			ctxMenuTray.Items.AddRange(new ToolStripItem[] { mnShow, mnDebug, toolStripMenuItem1, mnExit });
			ctxMenuTray.Name = "ctxMenu";
			ctxMenuTray.Size = new Size(111, 76);
			//
			// mnShow
			//
			mnShow.Image = Properties.Resources.opt;
			mnShow.Name = "mnShow";
			mnShow.Size = new Size(110, 22);
			mnShow.Text = "Options";
			mnShow.Click += new EventHandler(mnShow_Click);
			//
			// mnDebug
			//
			mnDebug.Image = Properties.Resources.debug;
			mnDebug.Name = "mnDebug";
			mnDebug.Size = new Size(110, 22);
			mnDebug.Text = "Debug";
			mnDebug.Click += new EventHandler(mnDebug_Click);
			//
			// toolStripMenuItem1
			//
			toolStripMenuItem1.Name = "toolStripMenuItem1";
			toolStripMenuItem1.Size = new Size(107, 6);
			//
			// mnExit
			//
			mnExit.Image = Properties.Resources.del;
			mnExit.Name = "mnExit";
			mnExit.Size = new Size(110, 22);
			mnExit.Text = "Exit";
			mnExit.Click += new EventHandler(mnExit_Click);
			//
			// timerRead
			//
			timerRead.Interval = 2000;
			timerRead.Tick += new EventHandler(timerRead_Tick);
			//
			// lstMsg
			//
			lstMsg.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lstMsg.Columns.AddRange(new ColumnHeader[] { time, text });
			lstMsg.FullRowSelect = true;
			lstMsg.GridLines = true;
			lstMsg.HeaderStyle = ColumnHeaderStyle.None;
			lstMsg.LabelWrap = false;
			lstMsg.Location = new Point(0, 142);
			lstMsg.MultiSelect = false;
			lstMsg.Name = "lstMsg";
			lstMsg.ShowGroups = false;
			lstMsg.Size = new Size(344, 135);
			lstMsg.SmallImageList = imgList;
			lstMsg.TabIndex = 2;
			lstMsg.TabStop = false;
			lstMsg.UseCompatibleStateImageBehavior = false;
			lstMsg.View = View.Details;
			lstMsg.Visible = false;
			//
			// time
			//
			time.Width = 54;
			//
			// text
			//
			text.Width = 220;
			//
			// imgList
			//
			imgList.ImageStream = (ImageListStreamer)resources.GetObject("imgList.ImageStream");
			imgList.TransparentColor = Color.Transparent;
			imgList.Images.SetKeyName(0, "ok.png");
			imgList.Images.SetKeyName(1, "warn.png");
			imgList.Images.SetKeyName(2, "err.png");
			//
			// iCraft
			//
			iCraft.AutoSize = true;
			iCraft.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iCraft.ForeColor = Color.RoyalBlue;
			iCraft.Location = new Point(83, 6);
			iCraft.Margin = new Padding(3, 2, 3, 2);
			iCraft.Name = "iCraft";
			iCraft.Size = new Size(40, 16);
			iCraft.TabIndex = 4;
			iCraft.Text = "B735";
			//
			// iRoute
			//
			iRoute.AutoSize = true;
			iRoute.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iRoute.ForeColor = Color.RoyalBlue;
			iRoute.Location = new Point(83, 26);
			iRoute.Margin = new Padding(3, 2, 3, 2);
			iRoute.Name = "iRoute";
			iRoute.Size = new Size(43, 16);
			iRoute.TabIndex = 6;
			iRoute.Text = "chart";
			//
			// tbLayStat
			//
			tbLayStat.AutoSize = true;
			tbLayStat.ColumnCount = 1;
			tbLayStat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			tbLayStat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			tbLayStat.Dock = DockStyle.Top;
			tbLayStat.Location = new Point(0, 0);
			tbLayStat.Name = "tbLayStat";
			tbLayStat.RowCount = 1;
			tbLayStat.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
			tbLayStat.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
			tbLayStat.Size = new Size(344, 0);
			tbLayStat.TabIndex = 5;
			//
			// iStatus
			//
			iStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			iStatus.BorderStyle = BorderStyle.FixedSingle;
			iStatus.Font = new Font("Tahoma", 9F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iStatus.ForeColor = Color.Green;
			iStatus.Location = new Point(0, 52);
			iStatus.Margin = new Padding(3, 2, 3, 2);
			iStatus.Name = "iStatus";
			iStatus.Padding = new Padding(0, 2, 0, 2);
			iStatus.Size = new Size(344, 20);
			iStatus.TabIndex = 11;
			iStatus.Text = "online";
			iStatus.TextAlign = ContentAlignment.MiddleCenter;
			iStatus.UseMnemonic = false;
			//
			// tbLayout
			//
			tbLayout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			tbLayout.ColumnCount = 3;
			tbLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
			tbLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
			tbLayout.ColumnStyles.Add(new ColumnStyle());
			tbLayout.Controls.Add(iBoard, 2, 0);
			tbLayout.Controls.Add(label1, 0, 0);
			tbLayout.Controls.Add(label2, 0, 1);
			tbLayout.Controls.Add(iRoute, 1, 1);
			tbLayout.Controls.Add(iCraft, 1, 0);
			tbLayout.Controls.Add(iFromTo, 2, 1);
			tbLayout.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
			tbLayout.Location = new Point(0, 74);
			tbLayout.Margin = new Padding(0);
			tbLayout.Name = "tbLayout";
			tbLayout.Padding = new Padding(0, 4, 0, 0);
			tbLayout.RowCount = 1;
			tbLayout.RowStyles.Add(new RowStyle());
			tbLayout.RowStyles.Add(new RowStyle());
			tbLayout.Size = new Size(344, 44);
			tbLayout.TabIndex = 7;
			//
			// iBoard
			//
			iBoard.AutoSize = true;
			iBoard.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iBoard.Location = new Point(183, 6);
			iBoard.Margin = new Padding(3, 2, 3, 2);
			iBoard.Name = "iBoard";
			iBoard.Size = new Size(55, 16);
			iBoard.TabIndex = 9;
			iBoard.Text = "UR-TCD";
			//
			// label1
			//
			label1.AutoSize = true;
			label1.Dock = DockStyle.Fill;
			label1.Location = new Point(3, 6);
			label1.Margin = new Padding(3, 2, 3, 2);
			label1.Name = "label1";
			label1.Size = new Size(74, 16);
			label1.TabIndex = 0;
			label1.Text = "aircraft:";
			label1.TextAlign = ContentAlignment.MiddleRight;
			//
			// label2
			//
			label2.AutoSize = true;
			label2.Dock = DockStyle.Fill;
			label2.Location = new Point(3, 26);
			label2.Margin = new Padding(3, 2, 3, 2);
			label2.Name = "label2";
			label2.Size = new Size(74, 16);
			label2.TabIndex = 1;
			label2.Text = "route:";
			label2.TextAlign = ContentAlignment.MiddleRight;
			//
			// iFromTo
			//
			iFromTo.AutoSize = true;
			iFromTo.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iFromTo.Location = new Point(183, 26);
			iFromTo.Margin = new Padding(3, 2, 3, 2);
			iFromTo.Name = "iFromTo";
			iFromTo.Size = new Size(80, 16);
			iFromTo.TabIndex = 10;
			iFromTo.Text = "UKBB-UKDD";
			//
			// timerSend
			//
			timerSend.Interval = 30000;
			timerSend.Tick += new EventHandler(timerSend_Tick);
			//
			// timerNote
			//
			timerNote.Interval = 120000;
			timerNote.Tick += new EventHandler(timerNote_Tick);
			//
			// btOk
			//
			btOk.Anchor = AnchorStyles.Bottom;
			btOk.DialogResult = DialogResult.OK;
			btOk.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
			btOk.Location = new Point(111, 70);
			btOk.Margin = new Padding(3, 2, 3, 3);
			btOk.Name = "btOk";
			btOk.Size = new Size(122, 26);
			btOk.TabIndex = 11;
			btOk.Text = "Ok";
			btOk.UseVisualStyleBackColor = true;
			btOk.Click += new EventHandler(btOk_Click);
			//
			// iTouch
			//
			iTouch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			iTouch.BorderStyle = BorderStyle.Fixed3D;
			iTouch.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 204);
			iTouch.ForeColor = Color.Green;
			iTouch.Location = new Point(0, 118);
			iTouch.Margin = new Padding(3, 2, 3, 2);
			iTouch.Name = "iTouch";
			iTouch.Padding = new Padding(0, 2, 0, 2);
			iTouch.Size = new Size(344, 22);
			iTouch.TabIndex = 12;
			iTouch.Text = "Vertical speed at touchdown = 123 ft/min";
			iTouch.TextAlign = ContentAlignment.MiddleCenter;
			//
			// panel1
			//
			panel1.BorderStyle = BorderStyle.Fixed3D;
			panel1.Controls.Add(btOk);
			panel1.Controls.Add(tableLayoutPanel1);
			panel1.Dock = DockStyle.Bottom;
			panel1.Location = new Point(0, 279);
			panel1.Name = "panel1";
			panel1.Size = new Size(344, 100);
			panel1.TabIndex = 13;
			//
			// imgLogo
			//
			imgLogo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			imgLogo.Location = new Point(0, 0);
			imgLogo.Name = "imgLogo";
			imgLogo.Size = new Size(344, 50);
			imgLogo.TabIndex = 14;
			imgLogo.TabStop = false;
			//
			// ctxMenuForm
			//
			ctxMenuForm.Items.AddRange(new ToolStripItem[] { mnHideF, mnDebugF, toolStripSeparator1, mnExitF });
			ctxMenuForm.Name = "ctxMenu";
			ctxMenuForm.Size = new Size(107, 76);
			//
			// mnHideF
			//
			mnHideF.Image = Properties.Resources.win;
			mnHideF.Name = "mnHideF";
			mnHideF.Size = new Size(106, 22);
			mnHideF.Text = "Hide";
			mnHideF.Click += new EventHandler(mnHideF_Click);
			//
			// mnDebugF
			//
			mnDebugF.Image = Properties.Resources.debug;
			mnDebugF.Name = "mnDebugF";
			mnDebugF.Size = new Size(106, 22);
			mnDebugF.Text = "Debug";
			mnDebugF.Click += new EventHandler(mnDebug_Click);
			//
			// toolStripSeparator1
			//
			toolStripSeparator1.Name = "toolStripSeparator1";
			toolStripSeparator1.Size = new Size(103, 6);
			//
			// mnExitF
			//
			mnExitF.Image = Properties.Resources.del;
			mnExitF.Name = "mnExitF";
			mnExitF.Size = new Size(106, 22);
			mnExitF.Text = "Exit";
			mnExitF.Click += new EventHandler(mnExit_Click);
			//
			// fMain
			//
			AcceptButton = btOk;
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			ClientSize = new Size(344, 379);
			ContextMenuStrip = ctxMenuForm;
			Controls.Add(iStatus);
			Controls.Add(panel1);
			Controls.Add(lstMsg);
			Controls.Add(iTouch);
			Controls.Add(tbLayout);
			Controls.Add(tbLayStat);
			Controls.Add(imgLogo);
			Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Icon = (Icon)resources.GetObject("$this.Icon");
			KeyPreview = true;
			MaximizeBox = false;
			MaximumSize = new Size(350, 800);
			MinimizeBox = false;
			MinimumSize = new Size(350, 232);
			Name = "fMain";
			Text = "FS Agent";
			Deactivate += new EventHandler(fMain_Deactivate);
			FormClosing += new FormClosingEventHandler(fMain_FormClosing);
			Load += new EventHandler(fMain_Load);
			KeyPress += new KeyPressEventHandler(fMain_KeyPress);
			tableLayoutPanel1.ResumeLayout(false);
			tableLayoutPanel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)imOnline).EndInit();
			((System.ComponentModel.ISupportInitialize)imFS).EndInit();
			((System.ComponentModel.ISupportInitialize)imHTML).EndInit();
			ctxMenuTray.ResumeLayout(false);
			tbLayout.ResumeLayout(false);
			tbLayout.PerformLayout();
			panel1.ResumeLayout(false);
			panel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)imgLogo).EndInit();
			ctxMenuForm.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}

		public fMain()
		{
			InitializeComponent();
			FormClosing += new FormClosingEventHandler(this.NoClose);
			// The tray icon goes before the program ends: left to the finalizer, Mono hangs or crashes.
			Application.ApplicationExit += delegate { tray.Dispose(); };
			// An empty craft label keeps the flight table hidden until a send fills it.
			iCraft.Text = "";
			Text = string.Format("{0} v.{1}", cmn.vaTitle, cmn.sver);
			tray.Text = cmn.vaAgent;
			Height = FormHeight;
			imgLogo.Image = cmn.vaTop;
			tbLayout.Hide();
			iTouch.Hide();
			lstMsg.Hide();
			if (!Directory.Exists(cmn.logoDir)) Directory.CreateDirectory(cmn.logoDir);
			if (!Directory.Exists(cmn.soundDir)) Directory.CreateDirectory(cmn.soundDir);
		}

		private void fMain_Load(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Minimized;
			// Mono ignores the state until the window is on the screen, so it is set again once the
			// loop runs; loadRes waits for the loop too, as an update's Application.Exit needs it.
			BeginInvoke((MethodInvoker)delegate { WindowState = FormWindowState.Minimized; });
			ShowInTaskbar = false;
			tray.Visible = true;
			//
			opt = new Opt();
			opt.readCfg();
			stUser.Text = opt.user;
			stPass.Text = opt.pass;
			chSound.Checked = opt.sound;
			chWarn.Checked = opt.warn;
			//
			fs = new FS();
			// Initial snapshot; failures here are logged with force, so they show even without
			// debug mode.
			fsok = fs.ok;
			if (!fsok) Log(fs.msg, 2, true);
			//
			craft = new Craft();
			html = new HTML(opt.url,opt.user,opt.pass);
			htok = html.ok;
			if (htok) BeginInvoke((MethodInvoker)html.loadRes); else Log(html.msg, 2, true);
			setTray();

			// The first read waits cmn.tReadNo. timerSend is not started here: the read tick
			// starts it once both links are up.
			timerRead.Interval = cmn.tReadNo;
			timerRead.Start();
			timerNote.Interval = cmn.tNote * 1000;
			timerNote.Start();
			timerSend.Interval = cmn.tSend * 1000;
		}

		private void NoClose(object sender, FormClosingEventArgs e)
		{
			// Every other reason, such as the window's close box, is cancelled and the window is
			// sent to the tray.
			if( !e.CloseReason.Equals(CloseReason.WindowsShutDown) && e.CloseReason != CloseReason.ApplicationExitCall )
			{
				e.Cancel = true;
				WindowState = FormWindowState.Minimized;
				ShowInTaskbar = false;
			}
		}

		private void fMain_Deactivate(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Minimized)
			{
				ShowInTaskbar = false;
				tray.Visible = true;
			}
		}

		private void fMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Runs before NoClose: the link closes only when the program really ends.
			if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall)
				fs.Close();
		}

		/// <summary>
		/// Entries appear only in debug mode unless force is set. type indexes imgList: 0 ok, 1
		/// warning, 2 error. Width -1 sizes each column to its longest item.
		/// </summary>
		private void Log(string txt, int type = 0, bool force=false)
		{
			if (cmn.Debug || force)
			{
				lstMsg.Items.Add(new ListViewItem(new string[] { DateTime.Now.ToString("HH:mm "), txt }){ImageIndex=type});
				lstMsg.Columns[0].Width = -1;
				lstMsg.Columns[1].Width = -1;
				cmn.errLog(txt);
			}
		}

		private void mnExit_Click(object sender, EventArgs e)
		{
			Application.Exit();
		}

		private void mnShow_Click(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Normal;
			ShowInTaskbar = true;
		}

		private void mnDebug_Click(object sender, EventArgs e)
		{
			// Both menus call this handler, and the state lives in mnDebug.Checked.
			mnDebug.Checked = !mnDebug.Checked;
			if( mnDebug.Checked )
			{
				cmn.Debug = true;
				Height = FormHeight + 278;
				lstMsg.Show();
			}
			else
			{
				cmn.Debug = false;
				lstMsg.Hide();
				Height = FormHeight;
				if(imgLogo.Image!=null) imgLogo.Show();
				// The flight table comes back only if a send has filled the craft label.
				if(iCraft.Text != "") tbLayout.Show();
			}
		}

		private void mnHideF_Click(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Minimized;
			ShowInTaskbar = false;
		}

		private void tray_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			WindowState = FormWindowState.Normal;
			ShowInTaskbar = true;
		}

		private void fMain_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)27)
			{
				WindowState = FormWindowState.Minimized;
				ShowInTaskbar = false;
			}
		}

		/// <summary>
		/// Starts with a red status, then nested checks choose the icon by link: simulator, then
		/// web, then online, then registered flight. cntHTML marks the online-but-not-registered
		/// case, which gets the tall status line like a web failure.
		/// </summary>
		private void setTray()
		{
			iStatus.ForeColor = System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(0xCC0000));
			string Msg = string.Empty;
			bool cntHTML = false;
			if(fsok)
			{
				imFS.Image = Properties.Resources.ok;
				if(htok)
				{
					imHTML.Image = Properties.Resources.ok;
					if(html.online)
					{
						imOnline.Image = Properties.Resources.ok;
						if(html.fly)
						{
							tray.Icon = Properties.Resources.vac_ok;
							iStatus.ForeColor = System.Drawing.Color.Green;
							Msg = "online";
						}
						else
						{
							tray.Icon = Properties.Resources.vac_no;
							iStatus.ForeColor = System.Drawing.Color.Red;
							Msg = "NOT Registered";
							cntHTML = true;
						}
					}
					else
					{
						imOnline.Image = Properties.Resources.err;
						tray.Icon = Properties.Resources.vac;
						Msg = "OFFLINE";
					}
				}
				else // not connect to HTML
				{
					imHTML.Image = Properties.Resources.err;
					tray.Icon = Properties.Resources.vac_ox;
					Msg = "no HTML connect";
				}
			}
			else // not connect to FSUIPC
			{
				imFS.Image = Properties.Resources.err;
				if (htok)
				{
					imHTML.Image = Properties.Resources.ok;
					tray.Icon = Properties.Resources.vac_xo;
					Msg = "no FS connect";
				}
				else
				{
					imHTML.Image = Properties.Resources.err;
					tray.Icon = Properties.Resources.vac_xx;
					Msg = "no HTML connect";
				}
			}
			if (!htok || cntHTML)
			{
				// 36 pixels give room for the message plus the web error text.
				iStatus.Height = 36;
				iStatus.Text = Msg;
				if (!htok)
				{
					iStatus.Text += ": " + html.msg;
					Msg += "\n" + html.msg;
				}
				// NotifyIcon.Text rejects long strings; a 100-character message becomes 60
				// characters plus "...", 63 in all.
				if (Msg.Length > 60) Msg = Msg.Substring(0, 60) + "...";
			}
			else
			{
				iStatus.Height = 22;	// Mono draws no text in 20: the font's line fills it exactly
				iStatus.Text = Msg;
			}
			tray.Text = Msg;
		}

		private void timerRead_Tick(object sender, EventArgs e)
		{
			// Stopped for the whole tick so a slow send cannot overlap the next tick. The pause
			// return and the end of the method both restart it.
			timerRead.Stop();
			string Msg = string.Empty;
			result = false;
			// Uses the last snapshot; once started, timerSend is not stopped here.
			if (fsok && htok && !timerSend.Enabled) timerSend.Start();
			// html.ok against the stale htok catches a web link that has come back since the last
			// snapshot.
			if (html.ok && !htok) Log("Connected to HTML");
			// Reset is tried only while the link is down.
			if (fs.ok || fs.Reset())
			{
				if (!fsok) Log("Connected to FSUIPC");
				if(fs.Process(ref craft,!takeoff,(html.fail)))
				{
					// While paused, the tick returns at the idle rate and skips the snapshot and
					// tray update.
					if (craft.pause)
					{
						timerRead.Interval = cmn.tReadIdle;
						timerRead.Start();
						return;
					}
					if (html.fly)
					{
						// Fires once, on the tick where engines go from off to on.
						if (!engine && craft.engine > 0)
						{
							if (fs.n2Detect)
							{
								fs.ShowMsg("Engine On (detected by N2, no combustion flag)", 5, opt.sound);
								cmn.errLog("Запуск двигателей определён по N2: флаги горения 0x0894/0x092C не выставлены (CSS 737)");
							}
							else
							{
								fs.ShowMsg("Engine On", 5, opt.sound);
							}
						}
						// Liftoff counts only with engines already on and the program still on the
						// ground.
						if (engine && ground && !craft.ground)
						{
							fs.ShowMsg("Airborne", 5, opt.sound);
							takeoff = true;
							ground = false;
						}
						// check touch
						if (craft.ground && takeoff && !ground)
						{
							alarmLand.set();
							if (alarmLand.alarm)
							{
								iTouch.Text = "Touchdown Vs = "+craft.maxtouch.ToString()+" fpm";
								fs.ShowMsg(iTouch.Text, 5, opt.sound);
								iTouch.Show();
								ground = true;
								craft.maxtouch = 0;
							}
						}
						else alarmLand.clear();
						// Engine stop after a landing ends the flight locally. doNote is reset and
						// timerNote restarted, so a not-registered warning waits a full interval.
						if (engine && ground && takeoff && craft.engine == 0)
						{
							fs.ShowMsg("Engine Off", 5, opt.sound);
							html.fly = false;
							takeoff = false;
							iTouch.Hide();
							doNote = false;
							timerNote.Start();
						}
					}
					// With neither an alarm nor doSend, result is set true and nothing is logged.
					if (fs.alarm || doSend)
					{
						doSend = false;
						// Checked in this order, and only the first match is shown, so flap
						// overspeed hides a plain overspeed.
						if (opt.warn)
						{
							// artificial alarm with CABIN FS2
							if (craft.overFlaps) fs.ShowMsg("FLAPS OVERSPEED", 5, opt.sound, 3);
							else if (craft.overGear) fs.ShowMsg("GEAR OVERSPEED", 5, opt.sound, 3);
							else if (craft.overSpeed) fs.ShowMsg("OVERSPEED", 5, opt.sound, 3);
							else if (craft.overBank) fs.ShowMsg("Excessive bank angle", 5, opt.sound, 3);
							else if (craft.overDescend) fs.ShowMsg("High vertical speed", 5, opt.sound, 3);
						}
						result = html.Send(craft.stSend());
						Msg = html.msg;
						if(result)
						{
							if (html.online && !online) Log("Connected to VATSIM");
							// read logo
							if (vac!=html.vac)
							{
								vac=html.vac;
								imgLogo.Image = cmn.Logo(vac.ToLower());
								if (imgLogo.Image == null) imgLogo.Hide();
								else imgLogo.Show();
							}
							iCraft.Text = html.craft;
							iBoard.Text = html.board;
							iRoute.Text = html.rtsign;
							iFromTo.Text = html.dep+"-"+html.dest;
							if( iCraft.Text!="" ) tbLayout.Show();
							// html.online ? Registered : NOT Registered
							if (html.fly )
							{
								// fly is the previous snapshot, so the message and TTX load happen
								// once per registration; stopping timerNote stops the
								// not-registered warnings.
								if(!fly)
								{
									Log("Flight is registered!");
									fs.ShowMsg("Flight is registered!", 5, opt.sound, 1);
									string ttxText = html.getTTX(html.craft);
									if (craft.ttx.Init(ttxText))
										Log("TTX loaded: " + ttxText);
									else
										Log("TTX was not loaded", 1);
									timerNote.Stop();
								}
							}
							else
							{
								if(html.online && craft.ground)
								{
									Msg = html.msg;
									if (doNote)
									{
										doNote = false;
										Log(Msg,1,true);
										fs.ShowMsg("WARNING! " + Msg, 10, opt.sound, 2);
									}
								}
							}
						}
						// While on approach, sends come at cmn.tSendApp seconds instead of
						// cmn.tSend.
						timerSend.Interval = (craft.approach ? cmn.tSendApp : cmn.tSend) * 1000;
					}
					else result = true;
				}
				else Msg = fs.msg;
				// Reads run faster while engines run.
				timerRead.Interval = (craft.engine>0) ? cmn.tRead : cmn.tReadIdle; // msec
			}
			else
			{
				timerRead.Interval = cmn.tReadNo; // 10 sec
				Msg = fs.msg;
			}
			// info in log window
			if (!result) Log(Msg,2);
			craft.ato = html.ato;
			engine = (craft.engine > 0);
			// The snapshot is refreshed and setTray called only on a change, which keeps the icon
			// from being redrawn every tick.
			if ((fsok != fs.ok || htok != html.ok || online != html.online || fly != html.fly))
			{
				fsok = fs.ok;
				htok = html.ok;
				online = html.online;
				fly = html.fly;
				setTray();
			}
			timerRead.Start();
		}

		private void timerSend_Tick(object sender, EventArgs e)
		{
			doSend = true;
		}

		private void timerNote_Tick(object sender, EventArgs e)
		{
			doNote = true;
		}

		private void chSound_CheckedChanged(object sender, EventArgs e)
		{
			// Equal values return early, so fMain_Load copying saved options into the boxes does
			// not rewrite the config.
			if (opt == null || opt.sound == chSound.Checked) return;
			opt.sound = chSound.Checked;
			opt.saveCfg();
		}

		private void chWarn_CheckedChanged(object sender, EventArgs e)
		{
			if (opt == null || opt.warn == chWarn.Checked) return;
			opt.warn = chWarn.Checked;
			opt.saveCfg();
		}

		private void btOk_Click(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Minimized;
			ShowInTaskbar = false;
			//
			opt.user = stUser.Text;
			opt.pass = stPass.Text;
			opt.sound = chSound.Checked;
			opt.warn = chWarn.Checked;
			opt.saveCfg();
			//
			html.Reconnect(opt.url, opt.user, opt.pass);
			if (!html.ok)
				Log(html.msg, 2);
			else
				if (!htok)
					Log("Connected to HTML");
			htok = html.ok;
			if (htok) html.loadRes();
			setTray();
		}
	}
}
