using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using galvovia.Stubs;
using Xunit;

namespace galvovia.Tests
{
	public class AirlineTests : IDisposable
	{
		readonly AirlineServer server;
		readonly string url, data;

		public AirlineTests()
		{
			url = Airline.Start(data = Path.Combine(Sim.Enter(), "server"), out server);
		}

		public void Dispose()
		{
			server.Stop();
		}

		[Fact]
		public void LogInGivesAKeyOrSaysWhyNot()
		{
			var html = new HTML(url, "pilot@mail.example", "secret");
			Assert.True(html.ok);
			Assert.Matches("^[0-9a-f]{32}$", html.msg);
			html.Reconnect(url, "pilot@mail.example", "wrong");
			Assert.False(html.ok);
			Assert.Equal("No authorization", html.msg);
			Airline.Book(data, "pilot spare+1@mail.example s&c+1%x");
			html.Reconnect(url, "spare+1@mail.example", "s&c+1%x");
			Assert.True(html.ok);
			Airline.Book(data, "minver 101");
			html.Reconnect(url, "pilot@mail.example", "secret");
			Assert.Equal("Incompatible Calvavik FDR version", html.msg);
			server.Stop();
			html.Reconnect(url, "pilot@mail.example", "secret");
			Assert.False(html.ok);
			Assert.NotEqual("", html.msg);
		}

		[Fact]
		public void RecordForABookedFlightSetsTheFlight()
		{
			var html = new HTML(url, "pilot@mail.example", "secret");
			var craft = new Craft { lat = 63.985, lng = -22.6056 };
			Assert.True(html.Send(craft.stSend()));
			Assert.True(html.online && html.fly && !html.ato);
			Assert.Equal(new[] { "B735", "TF-CVA", "CVK101", "BIKF", "EGLL", "CVK", "4711" },
				new[] { html.craft, html.board, html.rtsign, html.dep, html.dest, html.vac, html.flyid });
			string[] log = File.ReadAllLines(Path.Combine(data, "pireps.log"));
			Assert.StartsWith("pilot@mail.example|0|", log.Single());
			Assert.Contains("|63.985|-22.6056|", log[0]);

			Airline.Book(data, "pilot pilot@mail.example secret at B735 TF-CVA CVK101 BIKF EGLL CVK 1");
			Assert.True(html.Send(craft.stSend()));
			Assert.True(html.ato && html.fly);
			Assert.Equal(1, html.fail);

			html.Reconnect(url, "spare@mail.example", "secret");
			Assert.True(html.Send(craft.stSend()));
			Assert.False(html.online || html.fly);
		}

		[Fact]
		public void TtxFromTheServerLoads()
		{
			var html = new HTML(url, "pilot@mail.example", "secret");
			var ttx = new TTX();
			Assert.True(ttx.Init(html.getTTX("B735")));
			Assert.True(ttx.overFlaps(2044, 231));
			Assert.Equal("", html.getTTX("A388"));
		}

		[Fact]
		public void ResourcesLandInTheirFoldersAndNamesLeavingThemAreSkipped()
		{
			File.AppendAllText(Path.Combine(data, "agent", "list.txt"), "../evil.wav\n");
			File.Copy(Path.Combine(data, "agent", "sound", "ok.wav"), Path.Combine(data, "agent", "evil.wav"));
			Directory.CreateDirectory("logo");
			Directory.CreateDirectory("sound");
			new HTML(url, "pilot@mail.example", "secret").loadRes();
			Assert.True(File.Exists(Path.Combine("logo", "cvk.png")));
			Assert.Equal(new[] { "no.wav", "ok.wav", "sign.wav", "warn.wav" }, Directory.GetFiles("sound").Select(Path.GetFileName).OrderBy(f => f));
			Assert.False(File.Exists("evil.wav"));
			Assert.False(File.Exists("list.txt"));
			Assert.NotNull(cmn.Logo("cvk"));
		}

		[Fact]
		public void LogoComesAgainOnlyWhenTheServersCopyIsNewerWhateverTheTimeZone()
		{
			string local = Path.Combine("logo", "cvk.png"), served = Path.Combine(data, "agent", "logo", "cvk.png");
			Directory.CreateDirectory("logo");
			Directory.CreateDirectory("sound");
			File.WriteAllText(local, "local");
			void LoadIn(string zone)
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
				new HTML(url, "pilot@mail.example", "secret").loadRes();
				Environment.SetEnvironmentVariable("TZ", null);
				TimeZoneInfo.ClearCachedData();
			}
			File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddMinutes(-20));
			File.SetLastWriteTimeUtc(served, DateTime.UtcNow.AddMinutes(-40));
			LoadIn("Asia/Tokyo");
			Assert.Equal("local", File.ReadAllText(local));                     // an older copy stays east of UTC
			File.SetLastWriteTimeUtc(served, DateTime.UtcNow);
			LoadIn("America/New_York");
			Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(local));  // a newer one comes west of UTC
		}

		[Fact]
		public void NewerVersionIsOfferedAndYesReplacesTheProgram()
		{
			File.WriteAllText("calvavik.exe", "old build");
			File.WriteAllText(Path.Combine(data, "agent", "calvavik.exe"), "new build");
			File.WriteAllText(Path.Combine(data, "agent", "list.txt"), "ver=1.0.1\n");
			var asked = new List<string>();
			var timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += (s, e) => {
				foreach (var box in Application.OpenForms.Cast<Form>().ToArray()) {
					asked.Add(box.Text);
					box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes" || b.Text == "OK").PerformClick();
				}
			};
			timer.Start();
			new HTML(url, "pilot@mail.example", "secret").loadRes();
			timer.Stop();
			Assert.Equal(new[] { "Update", "Update" }, asked);
			Assert.Equal("new build", File.ReadAllText("calvavik.exe"));
			Assert.Equal("old build", File.ReadAllText("calvavik.exe.1.0.0"));
		}
	}

	// The airline server stand-in on a free port, serving a copy of the shipped example data.
	static class Airline
	{
		public static string Start(string folder, out AirlineServer server)
		{
			string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "airline");
			foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(dir.Replace(from, folder));
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				File.Copy(file, file.Replace(from, folder));
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new AirlineServer(folder);
			server.Start(port);
			new Thread(server.Serve) { IsBackground = true }.Start();
			return "http://127.0.0.1:" + port;
		}

		public static void Book(string folder, string line)
		{
			File.AppendAllText(Path.Combine(folder, "airline.txt"), line + "\n");
		}
	}
}
