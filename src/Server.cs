/*
 * Creates, binds and starts an IPv4 TCP listener in its constructor, using the address of the
 * adapter selected in the main window's combo box plus the given port and backlog. On success it
 * hands the socket to an Accept instance on a new thread and sets IstGestartet. On failure it only
 * posts messages, so callers learn the outcome from IstGestartet. ServerStoppen closes the
 * listening socket, which ends the blocking Accept() on the accept thread. User-visible text comes
 * from the parent's language dictionary and is shown through the window's Dispatcher.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WebServerWpf_1
{
    public class Server
    {
        private delegate void MainWin_ListBoxTextAusgabeDelegate(string MeldeStr, TEXTAUSGABE_TYPE Type);

        /// <summary>
        /// Must exist before the constructor's first BeginInvoke, which is why it is assigned near
        /// the top.
        /// </summary>
        private MainWin_ListBoxTextAusgabeDelegate MainWinListBoxTextAusgabeDelegate;
        private Socket MyServer;
        private WebServerMainWindow Parent;

        private bool _DebugMeldungenAnzeigen;
        public bool DebugMeldungenAnzeigen { get { return this._DebugMeldungenAnzeigen; } set { this._DebugMeldungenAnzeigen = value; } }

        private string _sendHtmFileMitPfad;
        /// <summary>
        /// Copied into Accept when the server starts. A later change to this property does not
        /// reach the running accept loop.
        /// </summary>
        public string SendHtmFileMitPfad { get { return this._sendHtmFileMitPfad; } set { this._sendHtmFileMitPfad = value; } }

        private bool _istGestartet;
        /// <summary>
        /// True only after Bind, Listen and the accept thread start all succeeded. Nothing shown
        /// here resets it, not even ServerStoppen.
        /// </summary>
        public bool IstGestartet { get { return this._istGestartet; } }

        /// <summary>
        /// All the work happens in this constructor; there is no separate start method. Backlog
        /// goes straight to Listen.
        /// </summary>
        public Server(WebServerMainWindow _Parent, int Port, int Backlog, string _SendHtmFileMitPfad, bool DebugMeldungenAnz)
        {
            this.DebugMeldungenAnzeigen = DebugMeldungenAnz;
            this.SendHtmFileMitPfad = _SendHtmFileMitPfad;
            this.MainWinListBoxTextAusgabeDelegate = new MainWin_ListBoxTextAusgabeDelegate(this.ListBoxTextAusgabe);
            this.Parent = _Parent;
            
            // create Socket
            MyServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Stays as it is when no valid adapter is selected. Parsing below then fails, and the
            // else branch at the end posts the same invalid address message again.
            String IpV4AdresseStr = String.Empty;

            // SelectedIndex is -1 when nothing is selected. The range check keeps the list index
            // valid.
            int CbI = this.Parent.comboBoxNetzwerkAdapter2.SelectedIndex;
            if (CbI >= 0 && CbI < this.Parent.IPv4NetzwerkAdapterList.Count)
            {
                IpV4AdresseStr = this.Parent.IPv4NetzwerkAdapterList[CbI].AdapterIpv4AdresseStr;
            }
            else
            {
                String Str1 = this.Parent.MyApplication.SprachenDictionary["Str_Bind-Error_IP_Adresse_ungueltig"];

                // Posted as Debug, so it shows only when debug output is enabled.
                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { Str1, TEXTAUSGABE_TYPE.Debug });
            }

            IPAddress IpAddress;
            // Only an address that parses leads to Bind. Otherwise no socket work happens beyond
            // creating it.
            Boolean Result = IPAddress.TryParse(IpV4AdresseStr, out IpAddress);

            if (Result == true)
            {
                // Order matters: Bind, then Listen, then the accept thread. Accept() on a socket
                // that is not listening would throw.
                try
                {
                    // bind to local IP Address
                    MyServer.Bind(new IPEndPoint(IpAddress, Port));

                    // create the call back for any client connections...
                    MyServer.Listen(Backlog);

                    // Accept gets this same socket, so closing MyServer in ServerStoppen ends its
                    // loop.
                    Accept MyAccept = new Accept(this.Parent, MyServer, SendHtmFileMitPfad);
                    MyAccept.DebugMeldungenAnzeigen = this.DebugMeldungenAnzeigen;
                    Thread MyAcceptThread = new Thread(new ThreadStart(MyAccept.AcceptRun));
                    MyAcceptThread.Start();
                    // Reached only when nothing above threw, so a failed Bind or Listen leaves the
                    // flag false.
                    this._istGestartet = true;

                    // The success message includes the chosen address string so the user can see
                    // which adapter is serving.
                    String Str2 = this.Parent.MyApplication.SprachenDictionary["Str_Server_wurde_gestartet"] + " IP: " + IpV4AdresseStr;
                    {
                        this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                            this.MainWinListBoxTextAusgabeDelegate, new object[] { Str2, TEXTAUSGABE_TYPE.UserListBoxMeldung });
                    }
                }
                catch (SocketException SockErr)
                {
                    // Only a port already in use gets a message box for the user. The debug line
                    // below is posted for every SocketException here.
                    if (SockErr.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        String Err1 = this.Parent.MyApplication.SprachenDictionary["Str_Portadresse_bereits_belegt"];

                            this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                                this.MainWinListBoxTextAusgabeDelegate, new object[] { Err1, TEXTAUSGABE_TYPE.UserMessageBoxMeldung });
                        
                    }

                        // Posted for every bind or listen failure and visible only with debug
                        // output enabled. ErrorCode is the numeric socket error.
                        this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                            this.MainWinListBoxTextAusgabeDelegate, new object[] { "Bind-Error: " + SockErr.ErrorCode.ToString(), TEXTAUSGABE_TYPE.Debug });
                    
                }
            }
            else
            {
                // Reached when the adapter string does not parse as an IP address.
                String Str3 = this.Parent.MyApplication.SprachenDictionary["Str_Bind-Error_IP_Adresse_ungueltig"];

                this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                    this.MainWinListBoxTextAusgabeDelegate, new object[] { Str3, TEXTAUSGABE_TYPE.Debug });
            }
        }

        /// <summary>
        /// Does nothing when MyServer is null, so after one successful call a second call has no
        /// effect. Close wakes the blocked Accept() with a SocketException, which ends the accept
        /// loop.
        /// </summary>
        public void ServerStoppen()
        {
            if (MyServer != null)
            {
                try
                {
                    if (MyServer.Connected == true)
                    {
                        // Shutdown runs only when Connected reports true; Close below runs either
                        // way.
                        MyServer.Shutdown(SocketShutdown.Both);
                    }
                    MyServer.Close();
                    // Reached only if Close did not throw. After a failure the socket reference is
                    // kept.
                    MyServer = null;

                }
                catch (SocketException err)
                {

                        // Failures are reported as Debug only, so the user sees nothing unless
                        // debug output is enabled.
                        this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                            this.MainWinListBoxTextAusgabeDelegate, new object[] { "Server-Shot-Down-Error: " + err.ErrorCode.ToString(), TEXTAUSGABE_TYPE.Debug });
                    
                }
            }
        }


        public byte[] IpToByteArray(String Value)
        {
            string[] parts = Value.Split('.');
            byte[] bytearray = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                bytearray[i] = Convert.ToByte(Convert.ToInt32(parts[i]));
            }
            return bytearray;
        }


        /// <summary>
        /// Dispatcher target for this class's messages, run on the UI thread with the same
        /// three-way branching as in Accept.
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
                // Shares the parent's LineCounter with every other poster, so lines from all
                // classes are numbered in one sequence.
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
            // Debug messages need the flag passed to the constructor. Other types are never
            // filtered.
            if (DebugMeldungenAnzeigen == true && Type == TEXTAUSGABE_TYPE.Debug)
            {
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
        }
    }
}
