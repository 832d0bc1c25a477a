/*
 * Runs the blocking accept loop for a TCP socket that is already bound and listening, and gives
 * each accepted connection its own Serverhandling object on a new thread. The loop ends only
 * through a SocketException. An Interrupted code counts as the normal end of Accept(), and any
 * other code is posted as a debug message. Messages reach the main window's list box through its
 * Dispatcher, so ListBoxTextAusgabe runs on the UI thread, not the accept thread. The debug flag
 * and the index file path are copied onto each handler before its thread starts.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace WebServerWpf_1
{
    class Accept
    {
        /// <summary>
        /// Matches ListBoxTextAusgabe so it can go to Dispatcher.BeginInvoke with a two-element
        /// object[] of arguments.
        /// </summary>
        private delegate void MainWin_ListBoxTextAusgabeDelegate(string MeldeStr, TEXTAUSGABE_TYPE Type);

        /// <summary>
        /// Created once in the constructor and bound to this instance, so queued calls read this
        /// instance's DebugMeldungenAnzeigen.
        /// </summary>
        private MainWin_ListBoxTextAusgabeDelegate MainWinListBoxTextAusgabeDelegate;
        /// <summary>
        /// Server hands this socket over after Bind and Listen. Accept only takes connections from
        /// it.
        /// </summary>
        private Socket Server;
        private WebServerMainWindow Parent;

        private bool _DebugMeldungenAnzeigen;
        /// <summary>
        /// Read each time a connection is accepted, so a change affects only handlers created
        /// afterwards.
        /// </summary>
        public bool DebugMeldungenAnzeigen { get { return this._DebugMeldungenAnzeigen; } set { this._DebugMeldungenAnzeigen = value; } }

        private string _sendHtmFileWithPath;
        public string SendHtmFileWithPath { get { return this._sendHtmFileWithPath; } set { this._sendHtmFileWithPath = value; } }

        public Accept(WebServerMainWindow _Parent, Socket _Server, String _SendHtmFileWithPath)
        {
            this.Parent = _Parent;
            this.Server = _Server;
            this.SendHtmFileWithPath = _SendHtmFileWithPath;
            this.MainWinListBoxTextAusgabeDelegate = new MainWin_ListBoxTextAusgabeDelegate(this.ListBoxTextAusgabe);
        }

        /// <summary>
        /// Runs on the thread Server starts. Accept() blocks until a client connects. Handler
        /// threads are neither tracked nor joined, so they can outlive this loop.
        /// </summary>
        public void AcceptRun()
        {
            try
            {
                while (true)
                {
                    Socket sock = this.Server.Accept();

                    Serverhandling MyServerhandling = new Serverhandling(this.Parent, sock, this.SendHtmFileWithPath);
                    // Set before Start so the handler sees the flag from its first message on.
                    MyServerhandling.DebugMeldungenAnzeigen = this.DebugMeldungenAnzeigen;
                    Thread MyServerhandlingThread = new Thread(new ThreadStart(MyServerhandling.Run));
                    MyServerhandlingThread.Start();
                }
            }
            catch (SocketException SockErr)
            {
                // Only this error code is skipped silently. Every other SocketException ends the
                // loop too, but is also reported.
                if (SockErr.SocketErrorCode == SocketError.Interrupted)
                {
                    // Diese Fehler werden durch..
                    // Code	Wert	        Beschreibung
                    // 10004 WSAEINTR       Funktionsaufruf wurde durch WSACancelBlockingCall beendet.
                    // verusacht . Hier wird der Fehler ignoriert, da das den ordnungsgemäßen Beenden des Server-Accept() entspricht.

                }
                else
                {

                        // BeginInvoke only queues the call. This thread does not wait and returns
                        // right away, because the loop has already ended.
                        this.Parent.listBoxMeldungen.Dispatcher.BeginInvoke(
                            this.MainWinListBoxTextAusgabeDelegate, new object[] { "Accept-Error: " + SockErr.ErrorCode.ToString(), TEXTAUSGABE_TYPE.Debug });
                    
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Message box messages always show, list box messages are always
        /// added, and Debug messages are added only when the flag is set. Other type values are
        /// dropped.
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
                // LineCounter belongs to the parent window and is shared by every poster. It is
                // only incremented here on the UI thread, so numbering stays sequential, e.g.
                // counter 7 gives "7 text" and becomes 8.
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    // Count is at least 1 right after the Add. Selecting the last index and
                    // scrolling to it keeps the newest line visible.
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[
                        this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
            if (DebugMeldungenAnzeigen == true && Type == TEXTAUSGABE_TYPE.Debug)
            {
                // Same numbering and scrolling as the user branch, but only reached when debug
                // output is enabled.
                this.Parent.listBoxMeldungen.Items.Add((this.Parent.LineCounter++).ToString() + " " + MeldeStr);
                // --- Liste auf das Letzte-Element setzten und die ausgewählte Zeile ins sichtbare Ausgabefeld Scrollen
                if (this.Parent.listBoxMeldungen.Items.Count > 0)
                {
                    this.Parent.listBoxMeldungen.SelectedIndex = this.Parent.listBoxMeldungen.Items.Count - 1;
                    this.Parent.listBoxMeldungen.ScrollIntoView(
                        this.Parent.listBoxMeldungen.Items[
                        this.Parent.listBoxMeldungen.SelectedIndex]);
                }
            }
        }
    }
}
