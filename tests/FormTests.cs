using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using galvovia.Stubs;
using Xunit;

namespace galvovia.Tests
{
	// The program's window as it starts from calvavik.ini, with both stand-ins; its handlers are
	// called as the timers, the menus and the keys call them.
	public class FormTests : IDisposable
	{
		const string Engines = "0894 2 1\n092C 2 1";
		readonly AirlineServer server;
		readonly string data;
		readonly TextWriter stdout = Console.Out;
		readonly StringWriter output = new StringWriter();
		readonly fMain form;

		public FormTests()
		{
			string url = Airline.Start(data = Path.Combine(Sim.Enter(), "server"), out server);
			Sim.Set();
			File.WriteAllText("calvavik.ini", "user: pilot@mail.example\npass: secret\nsound: off\nwarn: on\nurl: " + url + "\n");
			Console.SetOut(output);
			form = new fMain();
			IntPtr handle = form.Handle;                                        // the start's calls are queued on it
			Call("fMain_Load");
			bool started = false;                                               // the queued calls run in order, then this one
			form.BeginInvoke((MethodInvoker)delegate { started = true; });
			while (!started) Application.DoEvents();
		}

		public void Dispose()
		{
			form.Dispose();
			server.Stop();
			Console.SetOut(stdout);
			cmn.Debug = false;
		}

		void Call(string handler, EventArgs e = null)
		{
			typeof(fMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, e ?? EventArgs.Empty });
		}

		T Field<T>(string name)
		{
			return (T)typeof(fMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		string[] Messages()
		{
			return output.ToString().Split('\n').Where(l => l.StartsWith("FS message")).Select(l => l.Trim().Split(new[] { ": " }, 3, StringSplitOptions.None)[2]).ToArray();
		}

		[Fact]
		public void ShortFlightThroughTheTimerGivesMessagesAndRecords()
		{
			Airline.Book(data, "pilot pilot@mail.example secret at B735 TF-CVA CVK101 BIKF EGLL CVK 1");
			Call("timerSend_Tick");
			Call("timerRead_Tick");
			Sim.Set(Engines);
			Call("timerRead_Tick");
			Sim.Set(Engines, "0366 2 0", "02BC 4 20480", "0570 8 1615000000000", "02C8 4 -3000");
			Call("timerRead_Tick");
			Assert.DoesNotContain("0x0890 = 0", output.ToString());
			Thread.Sleep(3100);
			Call("timerRead_Tick");
			Assert.Contains("0x0890 = 0", output.ToString());                  // engine 1 fails above 40 kt
			Sim.Set(Engines, "030C 4 -390");
			Call("timerRead_Tick");
			Thread.Sleep(2100);
			Call("timerRead_Tick");
			Sim.Set();
			Call("timerRead_Tick");

			Assert.Equal(new[] { "Flight is registered!", "Engine On", "Airborne", "High vertical speed",
				"Touchdown Vs = 299 fpm", "Engine Off" }, Messages());
			Assert.Equal("Touchdown Vs = 299 fpm", Field<Label>("iTouch").Text);
			Assert.Equal("B735", Field<Label>("iCraft").Text);
			Assert.Equal("BIKF-EGLL", Field<Label>("iFromTo").Text);
			Assert.NotNull(Field<PictureBox>("imgLogo").Image);
			string[] records = File.ReadAllLines(Path.Combine(data, "pireps.log"));
			Assert.Equal(6, records.Length);                                    // the first, then one an alarm
			Assert.Equal(new[] { '0', '3', '3', '3', '3', '0' }, records.Select(r => r.Split('|')[23][0]));
			Assert.Equal("-2306", records[3].Split('|')[10]);
			Assert.Equal('1', records[3].Split('|')[24][13]);                   // high vertical speed
		}

		[Fact]
		public void WarningOnTheGroundWhileOnlineButNotRegistered()
		{
			Airline.Book(data, "pilot pilot@mail.example secret wait");
			Call("timerSend_Tick");
			Call("timerRead_Tick");
			Assert.Empty(Messages());
			Call("timerNote_Tick");
			Call("timerSend_Tick");
			Call("timerRead_Tick");
			Call("timerSend_Tick");
			Call("timerRead_Tick");
			Assert.Equal(new[] { "WARNING! not registered" }, Messages());
		}

		[Fact]
		public void DebugShowsTheListAndWritesErrLog()
		{
			Call("mnShow_Click");                                               // Debug from the window's own menu
			Call("mnDebug_Click");
			Assert.True(cmn.Debug);
			Assert.Equal(290 + 278, form.Height);
			File.Delete("fsuipc.txt");
			Call("timerRead_Tick");
			Call("timerRead_Tick");
			Assert.Contains("Cannot link to FSUIPC or WideClient", Field<ListView>("lstMsg").Items.Cast<ListViewItem>().Last().SubItems[1].Text);
			Assert.Contains("Cannot link to FSUIPC or WideClient", File.ReadAllText("err.log"));
			Call("mnDebug_Click");
			Assert.False(cmn.Debug);
			Assert.Equal(290, form.Height);
		}

		[Fact]
		public void WindowShowsFromTheTrayAndHidesToIt()
		{
			Assert.Equal(FormWindowState.Minimized, form.WindowState);
			Assert.Equal("pilot@mail.example", form.stUser.Text);
			Assert.False(form.chSound.Checked);
			Call("tray_MouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
			Assert.Equal(FormWindowState.Normal, form.WindowState);
			Call("fMain_KeyPress", new KeyPressEventArgs((char)27));
			Assert.Equal(FormWindowState.Minimized, form.WindowState);
			Assert.True(form.ShowInTaskbar);                                    // Mono would re-create the window empty
			Call("mnShow_Click");
			var close = new FormClosingEventArgs(CloseReason.UserClosing, false);
			Call("NoClose", close);
			Assert.True(close.Cancel);
			Assert.Equal(FormWindowState.Minimized, form.WindowState);

			Call("mnShow_Click");
			form.stPass.Text = "wrong";
			form.chWarn.Checked = false;
			Assert.Contains("warn: off", File.ReadAllText("calvavik.ini"));    // saved at once
			Call("btOk_Click");
			Assert.Equal(FormWindowState.Minimized, form.WindowState);
			Assert.Contains("pass: wrong", File.ReadAllText("calvavik.ini"));
			Label status = Field<Label>("iStatus");
			Assert.Equal("no HTML connect: No authorization", status.Text);
			Assert.Equal(255, status.ForeColor.A);
		}
	}
}
