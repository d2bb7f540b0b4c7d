/*
 * Talks to a web server script over HTTP POST: it logs in with version, mail and password to get a
 * key, sends status parameters with that key and parses the pipe-separated reply into flight
 * fields, fetches a text per craft, and syncs logo and sound files listed in a server text file,
 * offering an application update when that list names a newer version. The `ok` flag is the shared
 * state: Send, getTTX and loadRes call Connect first whenever it is false, and Send clears it
 * before each request, so a failed send forces a new login on the next call. One WebClient serves
 * every request.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;

namespace galvovia
{
    class WebClientEx : WebClient
    {
        /// <summary>
        /// Request timeout in milliseconds, applied to each request this client creates; 8000 is
        /// eight seconds.
        /// </summary>
        public int Timeout = 8000;

        /// <summary>
        /// WebClient builds every upload and download through this factory, so overriding it is how
        /// Timeout reaches each request.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
                request.Timeout = Timeout;
            return request;
        }
    }

	/// <summary>
	/// Communication to web server with internet
	/// </summary>
	public class HTML
	{
        /// <summary>
        /// Only true while the last login or send got an accepted reply; Send clears it first, so
        /// an exception leaves it false.
        /// </summary>
        public bool ok;         // last downloading was successfully
        public bool online;     // server data is valid
        public bool fly;
        public bool ato;
        /// <summary>
        /// Set only when the reply is "at" with eight fields, from the last field parsed as Int16;
        /// otherwise reset to 0 on each online reply.
        /// </summary>
        public int fail;
        /// <summary>
        /// These flight fields change only on an online eight-field reply and otherwise keep their
        /// previous values.
        /// </summary>
        public string craft = String.Empty;
        public string board = String.Empty;
        public string rtsign = String.Empty;
        public string dep = String.Empty;
        public string dest = String.Empty;
        public string vac = String.Empty;
        public string flyid = String.Empty;
        public string msg = String.Empty;

        WebClient web;
        string php = String.Empty;
        string resDir = String.Empty;
        string user = String.Empty;
        string pass = String.Empty;
        /// <summary>
        /// Session key returned by the login reply and put in front of every later request.
        /// </summary>
        string webkey = String.Empty;
        
        /// <summary>
        /// Builds the client and tries to log in at once, so `ok` and `msg` show the result right
        /// after construction.
        /// </summary>
        public HTML(string Url, string User, string Pass)
		{
            web = new WebClientEx();
            Reconnect(Url, User, Pass);
        }

        /// <summary>
        /// Stores the credentials before the URL check, so a later Connect uses them even if this
        /// call does not log in.
        /// </summary>
        public void Reconnect(string Url, string User, string Pass)
        {
            user = User;
            pass = Pass;
            if (Url != "")
            {
                php = Url + "/" + cmn.php;
                resDir = Url + "/" + cmn.resDir + "/";
                Connect();
            }
            else
            {
                ok = false;
                msg = "Server URL is empty. Check configuration.";
            }
        }

        /// <summary>
        /// Posts version, mail and password; the replies "ver" and "not" are rejection codes, and
        /// any other text is taken as the session key.
        /// </summary>
        bool Connect()
        {
            ok = false;
            string res = String.Empty;
            try
            {
                res = "ver=" + cmn.ver + "&mail=" + Uri.EscapeDataString(user) + "&pwd=" + Uri.EscapeDataString(pass);
                web.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                msg = Encoding.ASCII.GetString(web.UploadData(php, "POST", Encoding.ASCII.GetBytes(res)));
                if (msg == "ver")
                    msg = "Incompatible Calvavik FDR version";
                else if (msg == "not")
                    msg = "No authorization";
                else
                {
                    webkey = msg;
                    ok = true;
                }
            }
            catch (WebException ex)
            {
                 msg = ex.Message;
            }
            catch (Exception ex)	
		    {
                msg = ex.Message;
	        }            
            if (!ok)
                cmn.errLog(msg + ": " + res.Replace("&pwd=" + Uri.EscapeDataString(pass), "&pwd=***"));
            return ok;
        }

        /// <summary>
        /// par is appended straight after the key, so it needs its own leading '&amp;' to form a
        /// separate field.
        /// </summary>
        public bool Send(string par)
        {
            if (!ok && !Connect())
                return false;
            par = "key=" + webkey + par;

            ok = false;
            online = false;
            fly = false;
            ato = false;
            try
            {
                web.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                msg = Encoding.ASCII.GetString(web.UploadData(php, "POST", Encoding.ASCII.GetBytes(par)));
                // An over-long reply is treated like "not", so it counts as no authorization.
                if (msg.Length > 1024)
                    msg = "not";
                string[] parts = msg.Split('|');
                msg = parts[0];
                if (msg == "not")
                    msg = "no authorization";
                else
                    ok = true;
                
                // "off" and "nofp" are accepted replies that leave `online` false and the flight
                // fields untouched.
                if (ok && msg != "off" && msg != "nofp")
                {
                    online = true;
                    short i = 0;
                    fail = 0;

                    fly = (msg == "on" || msg == "ok" || msg == "at");
                    ato = msg == "at";

                    // Eight fields are the status plus seven values; any other count marks the
                    // user as not registered while `online` stays true.
                    if (parts.Length == 8)
                    {
                        craft = parts[1];
                        board = parts[2];
                        rtsign = parts[3];
                        dep = parts[4];
                        dest = parts[5];
                        vac = parts[6];
                        flyid = parts[7];
                        msg = parts[7];
                        // Example: a reply ending in "|3" with status "at" gives fail = 3; a
                        // non-numeric last field leaves fail at 0.
                        if (ato && Int16.TryParse(flyid, out i))
                            fail = i;
                    }
                    else
                        msg = "not registered";
                }
            }
            catch (WebException ex)
            {
                msg = ex.Message;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            // Logs any reply that is not an active flight, including normal "off" replies.
            if (!ok || !online || !fly)
                cmn.errLog(msg);
            return ok;
        }

        /// <summary>
        /// Returns the raw reply and also stores it in msg; any exception returns an empty string.
        /// </summary>
        public string getTTX(string craft)
        {
            if (!ok && !Connect())
                return String.Empty;
            try
            {
                string s = "key=" + webkey + "&getttx=1&craft=" + craft;
                web.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                msg = Encoding.ASCII.GetString(web.UploadData(php, "POST", Encoding.ASCII.GetBytes(s)));
                return msg;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Downloads list.txt into the working folder and reads it line by line; any exception
        /// there ends the whole pass, and the list file is then not deleted.
        /// </summary>
        public void loadRes()
        {
            if (!ok) // try to reconnect
                if (!Connect())
                    return;

            string srv_list = "list.txt";
            string dir = String.Empty;
            string newApp = cmn.vaApp + ".exe";

            HttpWebResponse res = null;
            try
            {
                web.DownloadFile(resDir + srv_list, srv_list);
                string[] content = File.ReadAllLines(srv_list, Encoding.UTF8);
                foreach (string line in content)
                {
                    string s = line.Trim();
                    if (s == "") continue;

                    if (s.StartsWith("name="))
                    {
                        // Only takes effect for the update if it comes before the "ver=" line.
                        newApp = s.Substring(5);
                    }
                    else if (s.StartsWith("ver="))
                    {
                        string ver = s.Substring(4).Trim();
                        string[] v = ver.Split('.');
                        // Compares major, then minor, then build. Example: list 2.1.0 against
                        // current 2.0.5 gives 1 > 0 on minor, so the update is offered. A version
                        // with fewer than three parts or a non-number throws and ends the pass.
                        if (Convert.ToInt32(v[0]) > cmn.Ver.Major
                            || (Convert.ToInt32(v[0]) == cmn.Ver.Major && (Convert.ToInt32(v[1]) > cmn.Ver.Minor
                            || (Convert.ToInt32(v[1]) == cmn.Ver.Minor && Convert.ToInt32(v[2]) > cmn.Ver.Build))))
                            updApp(ver, newApp);
                        continue;
                    }

                    if (s == "[logo]")
                    {
                        dir = cmn.logoDir;
                        continue;
                    }

                    if (s == "[sound]")
                    {
                        dir = cmn.soundDir;
                        continue;
                    }

                    // Skips names such as "..\x" that would resolve outside the current section
                    // folder.
                    if (!IsUnder(dir, Path.Combine(dir, s)))
                        continue;

                    bool download = false;
                    // Missing files are always fetched; existing logos are fetched again only when
                    // the server's Last-Modified is newer than the local write time; existing
                    // sounds are never refreshed.
                    if (!File.Exists(Path.Combine(dir, s)))
                    {
                        download = true;
                    }
                    else if (dir == cmn.logoDir) // compare time stamp
                    {
                        try
                        {
                            // The server path reuses the local folder name, so local and server
                            // resource folders must match.
                            res = (HttpWebResponse)WebRequest.Create(resDir + dir + "/" + s).GetResponse();
                            if (res.LastModified.ToUniversalTime().CompareTo(File.GetLastWriteTimeUtc(Path.Combine(dir, s))) > 0)
                                download = true;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (res != null)
                                res.Close();
                        }
                    }

                    if (download)
                    {
                        try
                        {
                            // A failed single download is ignored, so the loop goes on to the next
                            // file.
                            web.DownloadFile(resDir + dir + "/" + s, Path.Combine(dir, s));
                        }
                        catch
                        {
                        }
                    }

                }
                if (File.Exists(srv_list))
                   File.Delete(srv_list);
            }
            catch    
            {
            }
        }

        /// <summary>
        /// Downloads the new executable to a .tmp file first, so the running file is renamed only
        /// after the download succeeds; it is then kept with the cmn.sver suffix, the new file
        /// takes its name and the application exits.
        /// </summary>
        public void updApp(string ver, string newApp)
        {
            // The new name must resolve inside the working folder.
            if (!IsUnder(".", newApp))
                return;

            string oldApp = cmn.vaApp + ".exe";
            string tmpApp = newApp + ".tmp";
            string renameNote = String.Empty;
            if (newApp != oldApp)
                renameNote = "New name of Calvavik FDR is " + newApp + " now!\n\n";

            if (MessageBox.Show("New version " + ver + " of Calvavik FDR is available.\n" + renameNote + "Do you want to download?", "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    web.DownloadFile(resDir + "/" + newApp, tmpApp);
                    File.Move(oldApp, oldApp + "." + cmn.sver);
                    File.Move(tmpApp, newApp);
                    MessageBox.Show("Calvavik FDR was updated successfully!\n\n" + renameNote + "Please, restart the application!", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Application.Exit();
                }
                catch
                {
                    MessageBox.Show("Calvavik FDR was not updated!", "Update error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Adds a trailing separator to the root so a sibling such as "logo2" does not match
        /// "logo", and requires a longer path so dir itself is rejected; matching ignores case, and
        /// any path error yields false.
        /// </summary>
        private static bool IsUnder(string dir, string path)
        {
            try
            {
                string root = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(path);
                return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
	}
}
