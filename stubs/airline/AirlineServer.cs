// Stand-in for the virtual airline's web server (agent3.php and the files under agent/), which
// can't be had here. Usage: mono airline.exe PORT [FOLDER]; it listens on 127.0.0.1:PORT and
// works in FOLDER (default: the current one): it reads airline.txt there on every request (the
// pilots and their bookings, the aircraft limits, the lowest client version it accepts), serves
// the files of agent/ and appends the flight records it gets to pireps.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace galvovia.Stubs
{
	public class AirlineServer
	{
		readonly string folder;
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, string> keys = new Dictionary<string, string>();   // key: mail

		public AirlineServer(string folder)
		{
			this.folder = folder;
		}

		public static void Main(string[] args)
		{
			var server = new AirlineServer(args.Length > 1 ? args[1] : ".");
			server.Start(int.Parse(args[0]));
			Console.WriteLine("Airline server stand-in on http://127.0.0.1:{0}/", args[0]);
			server.Serve();
		}

		public void Start(int port)
		{
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		public void Serve()
		{
			while (true) {
				HttpListenerContext ctx;
				try {
					ctx = listener.GetContext();
				}
				catch (HttpListenerException) {
					return;
				}
				catch (ObjectDisposedException) {
					return;
				}
				try {
					Answer(ctx);
				}
				catch (Exception ex) {
					Console.Error.WriteLine(ex.Message);
				}
				ctx.Response.Close();
			}
		}

		void Answer(HttpListenerContext ctx)
		{
			string[] path = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			int agent = Array.IndexOf(path, "agent");
			if (ctx.Request.HttpMethod == "POST" && path.LastOrDefault() == "agent3.php") {
				string body = new StreamReader(ctx.Request.InputStream, Encoding.ASCII).ReadToEnd();
				Send(ctx.Response, Post(body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
					.ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "")));
				return;
			}
			string file = agent < 0 ? null : Path.Combine(folder, "agent", string.Join(Path.DirectorySeparatorChar.ToString(), path.Skip(agent + 1)));
			if (file == null || path.Contains("..") || !File.Exists(file)) {
				ctx.Response.StatusCode = 404;
				return;
			}
			ctx.Response.Headers.Add("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));
			byte[] data = File.ReadAllBytes(file);
			ctx.Response.ContentLength64 = data.Length;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
		}

		string Post(Dictionary<string, string> form)
		{
			var pilots = new Dictionary<string, string[]>();   // mail: password, booking
			var ttx = new Dictionary<string, string>();
			int minVer = 0;
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "airline.txt"))) {
				string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length > 2 && f[0] == "pilot")
					pilots[f[1]] = f.Skip(2).ToArray();
				else if (f.Length > 1 && f[0] == "ttx")
					ttx[f[1].Split('|')[0]] = f[1];
				else if (f.Length > 1 && f[0] == "minver")
					minVer = int.Parse(f[1]);
			}

			string mail;
			if (form.ContainsKey("ver")) {
				if (!int.TryParse(form["ver"], out int ver) || ver < minVer)
					return "ver";
				mail = form.ContainsKey("mail") ? form["mail"] : "";
				if (!pilots.ContainsKey(mail) || !form.ContainsKey("pwd") || pilots[mail][0] != form["pwd"])
					return "not";
				string key = Guid.NewGuid().ToString("N");
				keys[key] = mail;
				return key;
			}
			if (!form.ContainsKey("key") || !keys.TryGetValue(form["key"], out mail))
				return "not";
			if (form.ContainsKey("getttx"))
				return form.ContainsKey("craft") && ttx.ContainsKey(form["craft"]) ? ttx[form["craft"]] : "";
			if (form.ContainsKey("pirep")) {
				File.AppendAllText(Path.Combine(folder, "pireps.log"), mail + "|" + form["pirep"] + Environment.NewLine);
				string[] booking = pilots.ContainsKey(mail) ? pilots[mail].Skip(1).ToArray() : new string[0];
				return booking.Length > 0 ? string.Join("|", booking) : "nofp";
			}
			return "";
		}

		static void Send(HttpListenerResponse response, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			response.ContentLength64 = data.Length;
			response.OutputStream.Write(data, 0, data.Length);
		}
	}
}
