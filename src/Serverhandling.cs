/*
 * Serves one accepted client connection. Run reads whatever request bytes arrive within a short
 * wait, parses the first line, and answers with a file from disk, the configured index page, or a
 * small text response carrying an HTTP status. File bodies go out in 1024-byte chunks after
 * headers built from the file's length and MIME type. Text responses go through sendResponse and
 * sendText, which add a line break after each piece. After answering, Run closes the socket, so
 * each connection serves one request. Messages reach the main window's list box through its
 * Dispatcher.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;

namespace WebServerWpf_1
{
    class Serverhandling
    {
        private delegate void MainWin_ListBoxTextAusgabeDelegate(string MeldeStr, TEXTAUSGABE_TYPE Type);

        private MainWin_ListBoxTextAusgabeDelegate MainWinListBoxTextAusgabeDelegate;
        private Socket sock;
        private WebServerMainWindow Parent;


        /// <summary>
        /// Loop count for getContent's wait. Each step sleeps 1 ms, so 5000 means at least about
        /// five seconds before giving up.
        /// </summary>
        private int _getContentTimeOut = 5000;
        public int getContentTimeOut { get { return this._getContentTimeOut; } set { this._getContentTimeOut = value; } }

        /// <summary>
        /// Number of retries for opening a file that throws IOException. Each retry sleeps 10 ms,
        /// so 1000 allows about ten seconds or more.
        /// </summary>
        private int _AnzFileStreamZuggriffsVersuche = 1000;
        public int AnzFileStreamZuggriffsVersuche { get { return this._AnzFileStreamZuggriffsVersuche; } set { this._AnzFileStreamZuggriffsVersuche = value; } }

        private bool _DebugMeldungenAnzeigen;
        public bool DebugMeldungenAnzeigen { get { return this._DebugMeldungenAnzeigen; } set { this._DebugMeldungenAnzeigen = value; } }


        private string _sendHtmFileMitPfad = String.Empty;
        public string SendHtmFileMitPfad { get { return this._sendHtmFileMitPfad; } set { this._sendHtmFileMitPfad = value; } }


        /// <summary>
        /// Built on the accept thread. Run then executes on its own new thread.
        /// </summary>
        public Serverhandling(WebServerMainWindow Parent, Socket sock, String _SendHtmFileMitPfad)
        {
            this.Parent = Parent;
            this.sock = sock;
            this.MainWinListBoxTextAusgabeDelegate = new MainWin_ListBoxTextAusgabeDelegate(this.ListBoxTextAusgabe);
            this.SendHtmFileMitPfad = _SendHtmFileMitPfad;
        }

        /// <summary>
        /// Entry point of the handler thread. The request is read outside the try block, so an
        /// exception from getContent is not answered and does not reach the final Close.
        /// </summary>
        public void Run()
        {
            // get request
            string req = this.getContent();

            // An empty request means nothing arrived during the wait. It is answered like a
            // request for "/", with the index page.
            if (req.Length == 0)
            {
                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { "Empty string from Browser", TEXTAUSGABE_TYPE.Debug });

                // ---- Wenn die indexSeite im Programm übergeben wurde
                if (File.Exists(this.SendHtmFileMitPfad))
                {
                    this.sendFile(this.SendHtmFileMitPfad);  // indexSeite senden
                }
                else
                {
                    // The language string is passed to String.Format with the configured path as
                    // its only argument.
                    String Err1 = String.Format(this.Parent.MyApplication.SprachenDictionary["Str_WebServer_Htm_Datei_Nicht_vorhanden"], this.SendHtmFileMitPfad);
                    this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                        this.MainWinListBoxTextAusgabeDelegate, new object[] { Err1, TEXTAUSGABE_TYPE.UserListBoxMeldung });

                    // Without an index file, the client still gets 200 with the short body
                    // "Index".
                    this.sendResponse("200 OK", "Index");
                }
                // Closing and returning here skips the request parsing below.
                sock.Close();
                return;
            }

            try
            {
                // Splitting on each NewLine character turns "\r\n" into empty entries between
                // lines. Only element 0, the request line, is used, e.g. "GET /a.htm HTTP/1.1".
                String[] requestLines = req.Split(Environment.NewLine.ToCharArray());
                // toks[0] is the method and toks[1] the target. A request line with only one token
                // throws at toks[1], and the catch below answers 400.
                String[] toks = requestLines[0].Split(" ".ToCharArray());

                // Only GET is served. Any other method gets 400 "Not supported" plus the whole raw
                // request in the debug output.
                if (toks[0] == "GET")
                {
                    // Position of the last slash, e.g. "/img/a.png" gives 4. A target without any
                    // slash gets 400.
                    int pos = toks[1].LastIndexOf("/");
                    if (pos > -1)
                    {
                        //--- wenn die Letzte Stelle im String-Ergenis nicht Pos 0 ist und mehr String enthält als die positionsnummer

                        if (toks[1] != "/" && toks[1].Length > pos)
                        {
                            //--- dann ist es eine Datei, html oder eine andere Datei.
                            String file = Path.GetFileName(toks[1].Substring(pos + 1));

                            // The name after the last slash is looked up relative to the process
                            // working directory, not the index file's folder, e.g. "/img/a.png"
                            // looks for "a.png".
                            if (File.Exists(file))
                            {
                                sendFile(file);
                            }
                            else
                            {
                                // The 404 body is sent first, then the debug line is queued.
                                sendResponse("404 NOT FOUND", "File not found");

                                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                                    this.MainWinListBoxTextAusgabeDelegate, new object[] { "404 NOT FOUND: File not found", TEXTAUSGABE_TYPE.Debug });
                            }
                        }
                        else
                        {
                            // ---- Wenn die indexSeite im Programm übergeben wurde
                            if (File.Exists(this.SendHtmFileMitPfad))
                            {
                                // The bare target "/" reaches this branch and gets the configured
                                // index page.
                                this.sendFile(this.SendHtmFileMitPfad);  // indexSeite senden
                            }
                            else
                            {
                                String Err1 = String.Format(this.Parent.MyApplication.SprachenDictionary["Str_WebServer_Htm_Datei_Nicht_vorhanden"], this.SendHtmFileMitPfad);
                                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                                    this.MainWinListBoxTextAusgabeDelegate, new object[] { Err1, TEXTAUSGABE_TYPE.UserListBoxMeldung });

                                this.sendResponse("200 OK", "Index");
                            }
                        }
                    }
                    else
                    {
                        // Reached for a target with no slash, e.g. "GET index.htm HTTP/1.1".
                        sendResponse("400 BAD REQUEST", "Protocol error");
                        this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                            this.MainWinListBoxTextAusgabeDelegate, new object[] { "400 BAD REQUEST: Protocol error", TEXTAUSGABE_TYPE.Debug });
                    }
                }
                else
                {
                    sendResponse("400 BAD REQUEST", "Not supported");
                    this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                        this.MainWinListBoxTextAusgabeDelegate, new object[] { "400 BAD REQUEST: Not supported", TEXTAUSGABE_TYPE.Debug });

                    // Logs the full raw request text so unsupported methods can be inspected with
                    // debug output on.
                    this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                        this.MainWinListBoxTextAusgabeDelegate, new object[] { req, TEXTAUSGABE_TYPE.Debug });
                }
            }
            catch
            {
                // Catches any exception from parsing or sending above and answers 400, logging the
                // raw request as well.
                sendResponse("400 BAD REQUEST", "Protocol error");
                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { "400 BAD REQUEST: Protocol error", TEXTAUSGABE_TYPE.Debug });

                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { req, TEXTAUSGABE_TYPE.Debug });
            }
            // The socket is closed on the normal path after the response has been written.
            sock.Close();
        }//public void Run()

        /// <summary>
        /// Writes a status line, fixed headers, a blank line and the body, one sendText call each.
        /// Content-Length adds NewLine.Length because sendText appends a line break to the body
        /// too, e.g. "Index" gives 5+2=7. The count is in characters, so it matches the bytes only
        /// for ASCII text.
        /// </summary>
        private void sendResponse(string status, string tosend)
        {
            // ---------- HTTP-Header an den Browser senden
            this.sendText("HTTP/1.1 " + status);
            this.sendText("Server: WinPLC7-Webserver 1.00");
            this.sendText("Connection: close");
            this.sendText("Content-Type: text/html");
            this.sendText("Content-Length: " + (tosend.Length + Environment.NewLine.Length).ToString());
            // The empty line ends the header block, as HTTP requires before the body.
            this.sendText("");
            this.sendText(tosend);
        }//private void sendResponse(string status, string tosend)

        /// <summary>
        /// One Send per call with UTF-8 bytes and a trailing line break. Socket errors are posted
        /// and not rethrown, so the caller goes on with the next line.
        /// </summary>
        private void sendText(string text)
        {
            // ---- Sendet die Zeichen über den Socket an der Browser
            try
            {
                sock.Send(Encoding.UTF8.GetBytes(text + Environment.NewLine));
            }
            catch (SocketException SockEx)
            {
                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { "Sock.send-Error: " + SockEx.SocketErrorCode.ToString(), TEXTAUSGABE_TYPE.Debug });
            }
        }//private void sendText(string data)

        /// <summary>
        /// Opens the file for shared reading and retries on IOException. If no stream could be
        /// opened, it answers 500. Otherwise it writes headers, then the body in chunks of at most
        /// 1024 bytes with a 1 ms pause between chunks.
        /// </summary>
        private void sendFile(string FileNameMitPfad)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(FileNameMitPfad, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception Ex)
            {
                Type IoException = typeof(System.IO.IOException);
                // Exact type comparison: derived types such as FileNotFoundException do not match,
                // so they skip the retries and end in a 500.
                if (Ex.GetType().Equals(IoException))
                {
                    // A 10 ms wait before the first retry gives another process time to release
                    // the file.
                    Thread.Sleep(10);
                    this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                        this.MainWinListBoxTextAusgabeDelegate, new object[] { "FileStream IO-Error: " + Ex.Message, TEXTAUSGABE_TYPE.Debug });

                    for (int Count1 = 0; Count1 < this._AnzFileStreamZuggriffsVersuche; Count1++)
                    {
                        // Reset before each attempt, so a non-null fs after the try means this
                        // attempt succeeded.
                        fs = null;
                        try
                        {
                            fs = new FileStream(FileNameMitPfad, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        catch (Exception Ex2)
                        {
                            // Any error other than a plain IOException stops retrying at once.
                            if (Ex2.GetType().Equals(IoException) == false)
                            {
                                break;
                            }
                        }
                        if (fs != null)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    }
                }
            }

            // Null after a failed first open and failed or stopped retries.
            if (fs == null)
            {
                sendResponse("500 INTERNAL SERVER ERROR", "File can not be opened");
                return;
            }

            sendText("HTTP/1.1 200 OK");
            sendText("Server: WinPLC7-Webserver 1.00");
            sendText("Connection: close");
            // MimeMapping picks the type from the file extension, e.g. ".png" gives "image/png".
            sendText("Content-Type: " + System.Web.MimeMapping.GetMimeMapping(FileNameMitPfad));
            // Unlike sendResponse, this is the file's exact byte length, and the body is sent
            // without a trailing line break.
            sendText("Content-Length: " + fs.Length);
            sendText("");

            // Counts the bytes already assigned to a chunk. It is advanced before the Read for
            // that chunk.
            long pos = 0;

            while (pos < fs.Length)
            {
                int count;

                // Chunk sizes for a 2500-byte file: 1024, 1024, then 452, after which pos equals
                // the length and the loop ends.
                if (fs.Length - pos > 1024)
                {
                    count = 1024;
                    pos += 1024;
                }
                else
                {
                    count = (int)(fs.Length - pos);
                    pos = fs.Length;
                }


                byte[] data = new byte[count];

                fs.Read(data, 0, count);
                try
                {
                    sock.Send(data);
                }
                catch (SocketException SockEx)
                {
                    this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                        this.MainWinListBoxTextAusgabeDelegate, new object[] { "Sock.send-Error: " + SockEx.SocketErrorCode.ToString(), TEXTAUSGABE_TYPE.Debug });
                    // Stops sending after a socket error. The stream is still closed below.
                    break;
                }
                Thread.Sleep(1);

            }
            // Closes the file once all chunks are sent or sending stopped; the socket itself is
            // closed later by Run.
            fs.Close();
        }// private void sendFile(string fileName)


        /// <summary>
        /// Waits for the first bytes, polling Available with 1 ms sleeps, then reads while bytes
        /// are pending. Reading stops as soon as Available is 0 after a 1 ms pause. Returns the
        /// collected text, or "" if nothing came during the wait.
        /// </summary>
        private string getContent()
        {
            // ------ Lies nun die Socket-Daten vom Client
            String Result = "";

            int TimeOut;

            // Inclusive bound, so the default 5000 allows 5001 checks.
            for (TimeOut = 0; TimeOut <= this._getContentTimeOut; TimeOut++)
            {
                if (sock.Available > 0) break;
                // Posts one debug line for every millisecond waited, so a slow client can add
                // thousands of lines when debug output is on.
                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { "getContent Wait:" + TimeOut.ToString(), TEXTAUSGABE_TYPE.Debug });
                Thread.Sleep(1);
            }
            while (sock.Available > 0)
            {
                int Av = sock.Available;
                // The buffer is sized to the bytes pending right now. Later bytes are picked up by
                // the next pass.
                byte[] recBuf = new byte[Av];
                sock.Receive(recBuf, Av, SocketFlags.None);

                // Each received block is decoded on its own and appended to Result.
                Result += Encoding.UTF8.GetString(recBuf);

                Thread.Sleep(1);

            }



            return Result;
        }

        /// <summary>
        /// Dispatcher target for this handler's messages, run on the UI thread. Debug lines appear
        /// only when the flag Accept copied in is set.
        /// </summary>
        private void ListBoxTextAusgabe(string MeldeStr, TEXTAUSGABE_TYPE Type)
        {
            if (Type == TEXTAUSGABE_TYPE.UserMessageBoxMeldung)
            {
                // Info Meldung darstellen...
                System.Windows.MessageBox.Show(
                    MeldeStr,
                    this.Parent.AppName,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }

            if (Type == TEXTAUSGABE_TYPE.UserListBoxMeldung)
            {
                // Uses the parent's shared LineCounter, so lines from all handler threads are
                // numbered in the order the UI thread runs them.
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
            if (DebugMeldungenAnzeigen == true && Type == TEXTAUSGABE_TYPE.Debug)
            {
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    // Selects and scrolls to the newest line so the latest debug output stays in
                    // view.
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
        }

    }//class Serverhandling
}
