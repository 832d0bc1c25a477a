/*
 * Runs a window that serves one HTML page on port 80, runs speech recognition and takes commands
 * both from its own buttons and from a host window. The two sides talk through window messages
 * that each side registers by name. Once the native window exists, Window_SourceInitialized
 * registers those names and installs WndProc. WndProc then routes host requests to the same start,
 * stop, language and speech routines that the buttons use. Server changes go through
 * WebServerStarten and WebServerStoppen, which post IsOn or IsOff back to the host. Speech
 * activation and deactivation each run on a one-shot thread-pool timer; both share
 * SprachErkennungLock and the activation timer field, so a deactivation waits until a running
 * activation has finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace WebServerWpf_1
{
    public partial class WebServerMainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Copied from the application's static name when the window is built; it is used as the
        /// message-box caption and the tray balloon title.
        /// </summary>
        public string AppName = WPFWebServerToolApp.AppName;

        private WPFWebServerToolApp _myApplication = null;
        /// <summary>
        /// Set first in the constructor from Application.Current. Parameter, SprachenDictionary and
        /// SelectedLanguage are all read through it, so nothing that uses them may run before that
        /// assignment.
        /// </summary>
        public WPFWebServerToolApp MyApplication
        {
            get { return _myApplication; }
            set { _myApplication = value; }
        }

        /// <summary>
        /// Folder of the running executable. The constructor sets it before the page path is built,
        /// and SprachErkennungInitialisieren later builds the speech XML path from it.
        /// </summary>
        public string StartupPath;

        /// <summary>
        /// These paths start with a backslash so they can be appended straight to the executable
        /// folder without a separator.
        /// </summary>
        public string TrayIcon_IconFileMitPfad = "\\TrayIcon\\Kodak Photo CD.ico";
        public string WebServerExpanderImage_FileMitPfad = "\\Images\\WWW.jpg";
        public string SpeechExpanderImage_FileMitPfad = "\\Images\\Speech.jpg";

        /// <summary>
        /// Default page path, relative to StartupPath. The constructor either replaces it with
        /// command-line argument 1 or prefixes StartupPath, so after construction it holds a full
        /// path.
        /// </summary>
        public string WebServerHtmDateiMitPfad = @"\Files\WinPLC7_V5_Home.htm";
        /// <summary>
        /// Chosen at each speech initialisation from SelectedLanguage, so a language switch affects
        /// recognition only from the next activation on.
        /// </summary>
        public string SprachErkennungXmlDateiMitPfad;
        public string SprachErkennungXmlDatei_DE = "MessageWords_DE.xml";
        public string SprachErkennungXmlDatei_EN = "MessageWords_EN.xml";

        /// <summary>
        /// Each id is the number RegisterWindowMessage returns for the matching _Str name, so a
        /// host that registers the same string gets the same id. All stay zero until
        /// Window_SourceInitialized runs.
        /// </summary>
        public uint WinSPS_S7_Intern_Message_WebServer_On;
        public uint WinSPS_S7_Intern_Message_WebServer_Off;
        public uint WinSPS_S7_Intern_Message_WebServer_IsOn;
        public uint WinSPS_S7_Intern_Message_WebServer_IsOff;
        public uint WinSPS_S7_Intern_Message_Send_Begin_SprachInit;
        public uint WinSPS_S7_Intern_Message_Send_End_SprachInit;
        public uint WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched;
        public uint WinSPS_S7_Intern_Message_Width_Height;
        public uint WinSPS_S7_Intern_Message_Repaint;
        public uint WinSPS_S7_Intern_Message_Spracherkennung_aktivieren;
        public uint WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren;
        /// <summary>
        /// These exact strings must match what the host registers; renaming one gives a different
        /// message id on each side, and that message is no longer recognised.
        /// </summary>
        public string WinSPS_S7_Intern_Message_Send_Begin_SprachInit_Str = "WinSPS_S7_Intern_Message_Send_Begin_SprachInit";
        public string WinSPS_S7_Intern_Message_Send_End_SprachInit_Str = "WinSPS_S7_Intern_Message_Send_End_SprachInit";
        public string WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched_Str = "WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched";
        public string WinSPS_S7_Intern_Message_WebServer_On_Str = "WinSPS_S7_Intern_Message_WebServer_On";
        public string WinSPS_S7_Intern_Message_WebServer_Off_Str = "WinSPS_S7_Intern_Message_WebServer_Off";
        public string WinSPS_S7_Intern_Message_WebServer_IsOn_Str = "WinSPS_S7_Intern_Message_WebServer_IsOn";
        public string WinSPS_S7_Intern_Message_WebServer_IsOff_Str = "WinSPS_S7_Intern_Message_WebServer_IsOff";
        public string WinSPS_S7_Intern_Message_Width_Height_Str = "WinSPS_S7_Intern_Message_Width_Height";
        public string WinSPS_S7_Intern_Message_Repaint_Str = "WinSPS_S7_Intern_Message_Repaint";
        public string WinSPS_S7_Intern_Message_Spracherkennung_aktivieren_Str = "WinSPS_S7_Intern_Message_Spracherkennung_aktivieren";
        public string WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren_Str = "WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren";

        /// <summary>
        /// Left null when the icon file is missing; OnStateChanged hides the window only when this
        /// is set, so without an icon a minimised window stays in the taskbar.
        /// </summary>
        private System.Windows.Forms.NotifyIcon TrayIcon;

        private MyIPv4NetworkAdapterListClass _iPv4NetzwerkAdapterList = null;
        /// <summary>
        /// Holds one entry per IPv4 unicast address, not one per adapter, so an adapter with two
        /// IPv4 addresses gives two entries.
        /// </summary>
        public MyIPv4NetworkAdapterListClass IPv4NetzwerkAdapterList
        {
            get { return _iPv4NetzwerkAdapterList; }
            set { _iPv4NetzwerkAdapterList = value; }
        }

        /// <summary>
        /// Running number in front of each line in listBoxMeldungen; it grows by one for each line
        /// added here.
        /// </summary>
        public int LineCounter = 0;

        private Server _webServer;
        /// <summary>
        /// Non-null only while a started server exists; WebServerStarten and WebServerStoppen treat
        /// null as "not running".
        /// </summary>
        public Server WebServer
        {
            get { return _webServer; }
            set { _webServer = value; }
        }

        private bool _webServerGestartet;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change, so bindings
        /// follow the server state.
        /// </summary>
        public bool WebServerGestartet
        {
            get { return _webServerGestartet; }
            set
            {
                _webServerGestartet = value;
                Changed("WebServerGestartet");
            }
        }

        /// <summary>
        /// Passed to each new Server as its debug switch; changing it affects only servers created
        /// afterwards.
        /// </summary>
        public bool DebugMeldungenAnzeigen = false;

        public int InvokePrior = 2;

        /// <summary>
        /// Window that receives the status posts. IntPtr.Zero means none is known, and every
        /// PostMessage here checks for that first.
        /// </summary>
        public IntPtr WinspsHandle = IntPtr.Zero;

        /// <summary>
        /// Returns the same id for the same string in every process of the session, or 0 if
        /// registration fails.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Queues the message and returns without waiting for the host, so it can be called from
        /// the timer thread while the lock is held.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = false)]
        private static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Current recognizer wrapper, or null when none is loaded. It is set on the activation
        /// timer thread, cleared on the deactivation timer thread and read on the UI thread, so
        /// readers take a local copy first.
        /// </summary>
        private SprachErkennung Speech_HauptWoerter;

        private System.Threading.Thread HauptwoerterThread;
        private System.Threading.Thread ZahlenwoerterThread;

        /// <summary>
        /// Running number that SpeechListBoxAktion puts in front of each line in listBoxSpeech.
        /// </summary>
        public int SpeechLineCounter = 0;

        /// <summary>
        /// Besides holding the timer, a non-null value marks an activation that is pending or
        /// running. The deactivation tick waits on it, and SpracherkennungAktivieren uses it to
        /// refuse a second start.
        /// </summary>
        private System.Threading.Timer Timer_SprachErkennungAktivieren;
        private System.Threading.Timer Timer_SprachErkennungDeaktivieren;
        // Held by each activation and deactivation tick, so that they run one after the other.
        private object SprachErkennungLock = new object();

        /// <summary>
        /// Lets the timer thread marshal border and keyword updates onto the UI thread; the boxed
        /// Visibility chooses between showing the border and finishing up.
        /// </summary>
        private delegate void MainWin_LabelSprachErkennungInit(object VisibilityObj);
        private MainWin_LabelSprachErkennungInit LabelSprachErkennungDelegate;

        /// <summary>
        /// Observable copy of the recognizer's keyword list that the tooltip list box shows; it is
        /// refilled only by LabelSprachErkennungInit.
        /// </summary>
        private SpeechMainWordClassObservableCollection _speechMainWordClassObCollection;

        public SpeechMainWordClassObservableCollection SpeechMainWordClassObCollection
        {
            get { return _speechMainWordClassObCollection; }
            set
            {
                _speechMainWordClassObCollection = value;
                Changed("SpeechMainWordClassObCollection");
            }
        }

        private bool _spracherkennungAktiv;
        /// <summary>
        /// Becomes true only after a successful initialisation has filled the keyword list, and
        /// drops to false at once when deactivation begins.
        /// </summary>
        public bool SpracherkennungAktiv
        {
            get { return _spracherkennungAktiv; }
            set
            {
                _spracherkennungAktiv = value;
                Changed("SpracherkennungAktiv");
            }
        }


        /// <summary>
        /// Step order matters: MyApplication comes first because the handle lookup and DataContext
        /// read from it. The adapter list and the word collection are created before
        /// InitializeComponent, so they already exist when the XAML loads.
        /// </summary>
        public WebServerMainWindow()
        {
            this.MyApplication = (WPFWebServerToolApp)System.Windows.Application.Current;

            WinSPSHandleErmitteln();

            Title = WPFWebServerToolApp.AppName;
            DataContext = MyApplication.SprachenDictionary;

            StartupPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);


            NetzwerkAdapterErmitteln();

            SpeechMainWordClassObCollection = new SpeechMainWordClassObservableCollection();
            SpeechMainWordClassObCollection.Clear();

            InitializeComponent();
            TrayIconInit();

            listBoxMeldungen.Items.Clear();
            // Selects the first adapter when there is one; an empty combo box is left with no
            // selection.
            if (comboBoxNetzwerkAdapter2.Items.Count > 0)
            {
                comboBoxNetzwerkAdapter2.SelectedIndex = 0;
            }

            // A non-empty argument 1 is taken as the page path exactly as given. Otherwise the
            // default is prefixed; for a StartupPath of C:\Tool the page becomes C:\Tool\Files\
            // followed by the default file name.
            if (MyApplication.Parameter != null && MyApplication.Parameter.Count() > 1 && MyApplication.Parameter[1] != string.Empty)
            {
                WebServerHtmDateiMitPfad = MyApplication.Parameter[1];
            }
            else
            {
                WebServerHtmDateiMitPfad = StartupPath + WebServerHtmDateiMitPfad;
            }

            LabelSprachErkennungDelegate = LabelSprachErkennungInit;
            // The init border stays hidden until an activation shows it.
            SprachErkennungInitBorder.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Argument 2, if it parses as a decimal Int32, becomes the host handle directly; for
        /// example "132456" gives handle 0x20568. An unparsable or missing argument falls back to
        /// TwUtilClass.GetWinSPSApplicationHandle. A parsed "0" gives IntPtr.Zero without the
        /// fallback, so no status messages are posted.
        /// </summary>
        private void WinSPSHandleErmitteln()
        {
            if (MyApplication.Parameter != null && MyApplication.Parameter.Count() > 2 && MyApplication.Parameter[2] != null && MyApplication.Parameter[2] != string.Empty)
            {
                int Handle;

                bool IstInt = Int32.TryParse(MyApplication.Parameter[2], out Handle);
                if (IstInt)
                {
                    WinspsHandle = (IntPtr)Handle;
                }
                else
                {
                    TwUtilClass.GetWinSPSApplicationHandle(out WinspsHandle);
                }
            }
            else
            {
                TwUtilClass.GetWinSPSApplicationHandle(out WinspsHandle);
            }
        }

        /// <summary>
        /// A list that has entries is cleared and reused. A null or empty list is replaced by a new
        /// instance, so a holder of the old empty list does not see the refresh.
        /// </summary>
        private void NetzwerkAdapterErmitteln()
        {
            if (IPv4NetzwerkAdapterList != null && IPv4NetzwerkAdapterList.Count > 0)
            {
                IPv4NetzwerkAdapterList.Clear();
            }
            else
            {
                IPv4NetzwerkAdapterList = new MyIPv4NetworkAdapterListClass();
            }

            NetworkInterface[] Network_Card_List = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface Adapter in Network_Card_List)
            {
                // Adapters without IPv4 support, or whose IPv4 properties come back null, add
                // nothing.
                if (Adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IPInterfaceProperties iPproperties = Adapter.GetIPProperties();
                    IPv4InterfaceProperties iPv4InterfaceProperties = iPproperties.GetIPv4Properties();

                    if (iPv4InterfaceProperties != null)
                    {

                        UnicastIPAddressInformationCollection IPcollection = iPproperties.UnicastAddresses;
                        if (IPcollection.Count > 0)
                        {
                            foreach (UnicastIPAddressInformation ipAddress in IPcollection)
                            {
                                IPAddress IPparsed;
                                // Each address is parsed back from its text, and only InterNetwork
                                // results are kept, so IPv6 addresses on the same adapter are
                                // skipped. The status is stored as the enum name, for example
                                // "Up".
                                bool ok = IPAddress.TryParse(ipAddress.Address.ToString(), out IPparsed);
                                if (ok)
                                {
                                    if (IPparsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        IPv4NetzwerkAdapterList.Add(new MyIPv4NetworkAdapterClass(Adapter.Name, Adapter.Description, ipAddress.Address.ToString(), Adapter.OperationalStatus.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once the native window exists, which is the earliest point where a hook can be
        /// added. The message ids are registered just after the hook is installed.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr thisHandle = new WindowInteropHelper(this).Handle;
            HwndSource hWndSource = HwndSource.FromHwnd(thisHandle);
            if (hWndSource != null)
            {
                hWndSource.AddHook(WndProc);

                WinSPS_S7_Intern_Message_Send_Begin_SprachInit = RegisterWindowMessage(WinSPS_S7_Intern_Message_Send_Begin_SprachInit_Str);
                WinSPS_S7_Intern_Message_Send_End_SprachInit = RegisterWindowMessage(WinSPS_S7_Intern_Message_Send_End_SprachInit_Str);
                WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched = RegisterWindowMessage(WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched_Str);
                WinSPS_S7_Intern_Message_WebServer_On = RegisterWindowMessage(WinSPS_S7_Intern_Message_WebServer_On_Str);
                WinSPS_S7_Intern_Message_WebServer_Off = RegisterWindowMessage(WinSPS_S7_Intern_Message_WebServer_Off_Str);
                WinSPS_S7_Intern_Message_WebServer_IsOn = RegisterWindowMessage(WinSPS_S7_Intern_Message_WebServer_IsOn_Str);
                WinSPS_S7_Intern_Message_WebServer_IsOff = RegisterWindowMessage(WinSPS_S7_Intern_Message_WebServer_IsOff_Str);
                WinSPS_S7_Intern_Message_Width_Height = RegisterWindowMessage(WinSPS_S7_Intern_Message_Width_Height_Str);
                WinSPS_S7_Intern_Message_Repaint = RegisterWindowMessage(WinSPS_S7_Intern_Message_Repaint_Str);
                WinSPS_S7_Intern_Message_Spracherkennung_aktivieren = RegisterWindowMessage(WinSPS_S7_Intern_Message_Spracherkennung_aktivieren_Str);
                WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren = RegisterWindowMessage(WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren_Str);

            }
        }

        /// <summary>
        /// The server is stopped first so the port is released and the host gets IsOff. The tray
        /// icon is hidden so it does not remain in the notification area after the window is gone.
        /// Last, the hook is removed while the handle is still valid.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            WebServerStoppen();

            if (TrayIcon != null)
            {
                TrayIcon.Visible = false;
            }

            if (HauptwoerterThread != null)
            {
                HauptwoerterThread.Abort();
            }

            if (ZahlenwoerterThread != null)
            {
                ZahlenwoerterThread.Abort();
            }

            Speech_HauptWoerter = null;

            IntPtr thisHandle = new WindowInteropHelper(this).Handle;
            if (thisHandle != IntPtr.Zero)
            {
                HwndSource hWndSource = HwndSource.FromHwnd(thisHandle);
                if (hWndSource != null)
                {
                    hWndSource.RemoveHook(WndProc);
                }
            }
        }

        /// <summary>
        /// Every registered id is tested on its own, with no else chain. Language, server, repaint
        /// and resize messages set handled. The two speech messages leave handled unchanged, so
        /// they still go on to default processing. The return value is zero in all cases.
        /// </summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            if (msg == WinSPS_S7_Intern_Message_Receive_UI_Sprache_Switched)
            {
                // A wParam of 0 selects German; any other value selects English.
                if (wParam.ToInt32() == 0)
                {
                    UISpracheEinstellen("de-DE");
                }
                else
                {
                    UISpracheEinstellen("en-US");
                }
                handled = true;
            }

            if (msg == WinSPS_S7_Intern_Message_WebServer_On)
            {
                WebServerStarten();
                handled = true;
            }
            if (msg == WinSPS_S7_Intern_Message_WebServer_Off)
            {
                WebServerStoppen();
                handled = true;
            }

            if (msg == WinSPS_S7_Intern_Message_Spracherkennung_aktivieren)
            {
                SpracherkennungAktivieren();
            }
            if (msg == WinSPS_S7_Intern_Message_Spracherkennung_deaktivieren)
            {
                SpracherkennungDeaktivieren();
            }

            // Switching the background and forcing layout twice makes WPF redraw the window. The
            // request is also logged in the speech list.
            if (msg == WinSPS_S7_Intern_Message_Repaint)
            {
                this.Background = Brushes.Beige;
                this.UpdateLayout();
                this.Background = Brushes.White;
                this.UpdateLayout();

                handled = true;

                SpeechListBoxAktion(WinSPS_S7_Intern_Message_Repaint_Str, SPEECH_LISTBOX_AKTION.Add);
            }

            // wParam carries the width and lParam the height, and both must be nonzero. The window
            // moves to 0,0, and the expanders and the init border are made narrower than the
            // window by the resize frame width; with wParam 800 and a 4-pixel frame, each expander
            // becomes 796 wide.
            if (msg == WinSPS_S7_Intern_Message_Width_Height)
            {
                if (wParam != IntPtr.Zero && lParam != IntPtr.Zero)
                {
                    if ((Width == Double.NaN) || (Height == Double.NaN))
                    {
                        this.Left = 0;
                        this.Top = 0;
                        this.Width = (Int64)wParam;
                        this.Height = (Int64)lParam;
                        expander1.Width = this.ActualWidth - SystemParameters.ResizeFrameVerticalBorderWidth;
                        expander2.Width = this.ActualWidth - SystemParameters.ResizeFrameVerticalBorderWidth;
                        SprachErkennungInitBorder.Width = this.ActualWidth - SystemParameters.ResizeFrameVerticalBorderWidth;
                    }
                    else
                    {
                        this.Left = 0;
                        this.Top = 0;
                        this.Width = (Int64)wParam;
                        this.Height = (Int64)lParam;
                        expander1.Width = this.Width - SystemParameters.ResizeFrameVerticalBorderWidth;
                        expander2.Width = this.Width - SystemParameters.ResizeFrameVerticalBorderWidth;
                        SprachErkennungInitBorder.Width = this.ActualWidth - SystemParameters.ResizeFrameVerticalBorderWidth;
                    }
                    this.UpdateLayout();
                    // Logs the requested size in the speech list so host resize requests can be
                    // traced.
                    String MeldungStr = String.Format("WinSPS_S7_Intern_Message_Width_Height wParam: {0} lParam: {1}",
                        (Int32)wParam,
                        (Int32)lParam);
                    SpeechListBoxAktion(MeldungStr, SPEECH_LISTBOX_AKTION.Add);
                }
                handled = true;
            }

            return IntPtr.Zero;
        }


        /// <summary>
        /// Listens on port 80. If a server already exists, the call only logs a message, so
        /// repeated start requests from the host or the button are harmless. IsOn is posted only
        /// when the server is bound and listening and a host handle is known; a failed server is
        /// dropped, so the next start tries again.
        /// </summary>
        private void WebServerStarten()
        {
            // Arguments are port 80, the value 50, the page path and the debug switch.
            if (WebServer == null)
            {
                WebServer = new Server(this, 80, 50, WebServerHtmDateiMitPfad, DebugMeldungenAnzeigen);

                // Moves listBoxMeldungen to its newest line so the latest output is in view.
                if (listBoxMeldungen.Items.Count > 0)
                {
                    listBoxMeldungen.SelectedIndex = listBoxMeldungen.Items.Count - 1;
                    listBoxMeldungen.ScrollIntoView(listBoxMeldungen.Items[listBoxMeldungen.SelectedIndex]);
                }

                if (WebServer.IstGestartet)
                {
                    WebServerGestartet = true;
                    if (WinspsHandle != IntPtr.Zero)
                    {
                        PostMessage(WinspsHandle, WinSPS_S7_Intern_Message_WebServer_IsOn, UIntPtr.Zero, IntPtr.Zero);
                    }
                }
                else
                {
                    WebServer.ServerStoppen();
                    WebServer = null;
                    WebServerGestartet = false;
                }
            }
            else
            {
                // With LineCounter at 7, the line reads "7 " plus the localised text, and the
                // counter moves to 8.
                String Msg = MyApplication.SprachenDictionary["Str_Server_is_already_started"];
                listBoxMeldungen.Items.Add((LineCounter++).ToString() + " " + Msg);
                if (listBoxMeldungen.Items.Count > 0)
                {
                    listBoxMeldungen.SelectedIndex = listBoxMeldungen.Items.Count - 1;
                    listBoxMeldungen.ScrollIntoView(listBoxMeldungen.Items[listBoxMeldungen.SelectedIndex]);
                }
            }

        }

        /// <summary>
        /// Does nothing when no server exists, so a repeated stop neither logs a line nor posts
        /// IsOff a second time. Window_Closed calls it too.
        /// </summary>
        private void WebServerStoppen()
        {
            if (WebServer != null)
            {
                WebServer.ServerStoppen();
                WebServer = null;

                String Msg = MyApplication.SprachenDictionary["Str_Server_wurde_beendet"];
                listBoxMeldungen.Items.Add((LineCounter++).ToString() + " " + Msg);
                if (listBoxMeldungen.Items.Count > 0)
                {
                    listBoxMeldungen.SelectedIndex = listBoxMeldungen.Items.Count - 1;
                    listBoxMeldungen.ScrollIntoView(listBoxMeldungen.Items[listBoxMeldungen.SelectedIndex]);
                }

                WebServerGestartet = false;
                if (WinspsHandle != IntPtr.Zero)
                {
                    PostMessage(WinspsHandle, WinSPS_S7_Intern_Message_WebServer_IsOff, UIntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        private void buttonStartServer_Click(object sender, RoutedEventArgs e)
        {
            WebServerStarten();
        }

        private void buttonStopServer_Click(object sender, RoutedEventArgs e)
        {
            WebServerStoppen();
        }

        /// <summary>
        /// The icon is loaded from the executable folder plus the relative icon path. If the file
        /// is missing, the user is told, TrayIcon is set to null, and the window keeps its normal
        /// minimise behaviour.
        /// </summary>
        public void TrayIconInit()
        {
            this.InitializeComponent();
            this.TrayIcon = new System.Windows.Forms.NotifyIcon();
            if (TrayIcon != null)
            {
                string sPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                if (!File.Exists(sPath + TrayIcon_IconFileMitPfad))
                {
                    string sMessage = MyApplication.SprachenDictionary["Str_Error_Can_not_find_the_Icon_File"];
                    MessageBox.Show(sMessage, this.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                    this.TrayIcon = null;
                    return;
                }

                this.TrayIcon.Icon = new System.Drawing.Icon(sPath + TrayIcon_IconFileMitPfad);
                this.TrayIcon.Visible = true;
                this.TrayIcon.DoubleClick += new EventHandler(TrayIcon_DoubleClick);
                this.TrayIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(TrayIcon_MouseDown);
            }
        }

        /// <summary>
        /// A right click opens the ContextMenu resource named TrayIconContextMenu; FindResource
        /// throws if that key cannot be found. A left click shows an info balloon with a 2000 ms
        /// timeout.
        /// </summary>
        private void TrayIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                ContextMenu WinCM = (ContextMenu)this.FindResource("TrayIconContextMenu");
                if (WinCM != null)
                {
                    WinCM.IsOpen = true;
                }
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (TrayIcon != null)
                {
                    TrayIcon.BalloonTipText = "Tool for WinPLC 7";
                    TrayIcon.BalloonTipTitle = AppName;
                    TrayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    TrayIcon.ShowBalloonTip(2000);
                }
            }
        }

        /// <summary>
        /// Brings the window back after OnStateChanged hid it on minimise.
        /// </summary>
        private void TrayIcon_DoubleClick(object sender, EventArgs args)
        {
            this.Show();
            this.WindowState = WindowState.Normal;
        }

        private void TrayIconMenu_Show(object sender, RoutedEventArgs e)
        {
            this.Show();
            this.WindowState = WindowState.Normal;
        }


        private void TrayIconMenu_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Hiding on minimise removes the window from the taskbar; it comes back through a
        /// double-click on the tray icon or the menu's Show entry.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.TrayIcon != null && this.WindowState == WindowState.Minimized)
            {
                Hide();
            }

            base.OnStateChanged(e);
        }


        public void HauptwoerterThreadRun()
        {

        }

        public void ZahlenwoerterThreadRun()
        {

        }

        /// <summary>
        /// Toggles between the two UI languages: de-DE switches to en-US, and any other value
        /// switches to de-DE.
        /// </summary>
        private void buttonSpracheUmschalten_Click(object sender, RoutedEventArgs e)
        {
            if (MyApplication.SelectedLanguage == "de-DE")
            {
                UISpracheEinstellen("en-US");
            }
            else
            {
                UISpracheEinstellen("de-DE");
            }
        }

        /// <summary>
        /// Any value other than "de-DE" is stored as "en-US". DataContext is set again from
        /// SprachenDictionary after the language is stored, and WndProc uses this same path for
        /// host language requests.
        /// </summary>
        public void UISpracheEinstellen(string UiSprache)
        {
            if (UiSprache == "de-DE")
            {
                MyApplication.SelectedLanguage = UiSprache;
                DataContext = MyApplication.SprachenDictionary;
            }
            else
            {
                MyApplication.SelectedLanguage = "en-US";
                DataContext = MyApplication.SprachenDictionary;
            }
        }

        private void buttonSpracheErkennungAktivieren_Click(object sender, RoutedEventArgs e)
        {
            SpracherkennungAktivieren();
        }

        private void buttonSpracheErkennungDeaktivieren_Click(object sender, RoutedEventArgs e)
        {
            SpracherkennungDeaktivieren();
        }


        /// <summary>
        /// A second activation while a recognizer exists or is being set up only logs a note. The
        /// timer field stays set until the tick has finished. The work runs on a
        /// one-shot timer (due 10 ms, period 0, so it fires once), which keeps the UI thread free
        /// to draw the init border. The label is passed as state so the tick can reach its
        /// Dispatcher.
        /// </summary>
        public void SpracherkennungAktivieren()
        {
            if (Speech_HauptWoerter != null || Timer_SprachErkennungAktivieren != null)
            {
                SpeechListBoxAktion(MyApplication.SprachenDictionary["Str_Spracherkennung_schon_aktiviert"], SPEECH_LISTBOX_AKTION.Add);
                return;
            }
            SprachErkennungInitBorder.Visibility = Visibility.Visible;
            Timer_SprachErkennungAktivieren = new System.Threading.Timer(Timer_SprachErkennungAktivieren_Tick, SprachErkennungInitLabel, 10, 0);
        }

        /// <summary>
        /// Word lists are cleared here on the UI thread, and the flag drops at once; while an
        /// activation tick still fills the list, it is left to that tick. Unloading the
        /// grammars happens on the timer thread, and clearing the field there also lets a later
        /// activation start fresh.
        /// </summary>
        public void SpracherkennungDeaktivieren()
        {
            SpracherkennungAktiv = false;
            // The field is copied first because the deactivation tick may null it on another
            // thread between the check and the use.
            SprachErkennung SpeechHauptWoerterTmp = Speech_HauptWoerter;
            if (SpeechHauptWoerterTmp != null && Timer_SprachErkennungAktivieren == null)
            {
                SpeechHauptWoerterTmp.SpeechMainWordClassList.Clear();
            }
            if (SpeechMainWordClassObCollection != null && SpeechMainWordClassObCollection.Count > 0)
            {
                SpeechMainWordClassObCollection.Clear();
            }
            Timer_SprachErkennungDeaktivieren = new System.Threading.Timer(Timer_SprachErkennungDeaktivieren_Tick, SprachErkennungInitLabel, 10, 0);
        }


        /// <summary>
        /// Runs on a thread-pool thread. It touches only the recognizer and the field, no UI
        /// elements. It waits for a pending or running activation tick, so it also unloads the
        /// recognizer that this tick sets up.
        /// </summary>
        private void Timer_SprachErkennungDeaktivieren_Tick(object state)
        {
            lock (SprachErkennungLock)
            {
                // Monitor.Wait releases the lock while it waits, and the loop tests the field
                // again after each wake-up.
                while (Timer_SprachErkennungAktivieren != null)
                {
                    Monitor.Wait(SprachErkennungLock);
                }

                // Grammars.Count() is the LINQ count over the recognizer's grammar collection;
                // unloading happens only when at least one grammar is loaded.
                if (Speech_HauptWoerter != null && Speech_HauptWoerter.recognizer != null && Speech_HauptWoerter.recognizer.Grammars.Count() > 0)
                {
                    Speech_HauptWoerter.recognizer.UnloadAllGrammars();
                }

                Speech_HauptWoerter = null;
            }
        }





        /// <summary>
        /// Runs on a thread-pool thread, so all UI work goes through the label's Dispatcher. Invoke
        /// blocks until the init border is shown. The final BeginInvoke with Collapsed hides it
        /// again and, if init succeeded, fills the keyword tooltip. The host gets Begin before and
        /// End after the initialisation, and End is posted whether or not init succeeded. The UI
        /// thread never takes the lock, so the Invoke inside it cannot block.
        /// </summary>
        private void Timer_SprachErkennungAktivieren_Tick(object state)
        {
            lock (SprachErkennungLock)
            {
                if (WinSPS_S7_Intern_Message_Send_Begin_SprachInit != 0 && WinspsHandle != IntPtr.Zero)
                {
                    PostMessage(WinspsHandle, WinSPS_S7_Intern_Message_Send_Begin_SprachInit, UIntPtr.Zero, IntPtr.Zero);
                }

                // The state is the SprachErkennungInitLabel that SpracherkennungAktivieren passed
                // in.
                Label WinLabel = (Label)state;
                WinLabel.Dispatcher.Invoke(LabelSprachErkennungDelegate, new object[] { Visibility.Visible });
                // damit Die Sprachymeldung erscheint; dann die Aktion starten
                Thread.Sleep(200);
                // The bool result is not checked here. A failed init leaves Speech_HauptWoerter
                // null, and LabelSprachErkennungInit then skips the keyword fill.
                SprachErkennungInitialisieren();
                WinLabel.Dispatcher.BeginInvoke(LabelSprachErkennungDelegate, new object[] { Visibility.Collapsed });
                // The field is cleared and PulseAll is called while the lock is held. Waiting
                // deactivation ticks therefore wake, but run only after this tick has posted End
                // and left the lock.
                Timer_SprachErkennungAktivieren = null;
                Monitor.PulseAll(SprachErkennungLock);
                if (WinSPS_S7_Intern_Message_Send_End_SprachInit != 0 && WinspsHandle != IntPtr.Zero)
                {
                    PostMessage(WinspsHandle, WinSPS_S7_Intern_Message_Send_End_SprachInit, UIntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. A Visible call only sizes and shows the
        /// border. A Collapsed call also copies the keyword list when it is non-empty; three words,
        /// for example, give three entries in the tooltip list, and SpracherkennungAktiv becomes
        /// true.
        /// </summary>
        private void LabelSprachErkennungInit(object VisibilityObj)
        {
            SprachErkennungInitBorder.Width = this.ActualWidth - SystemParameters.ResizeFrameVerticalBorderWidth;
            SprachErkennungInitBorder.Visibility = (Visibility)VisibilityObj;

            SprachErkennung SpeechHauptWoerterTmp = Speech_HauptWoerter;
            if (SpeechHauptWoerterTmp != null && SpeechHauptWoerterTmp.SpeechMainWordClassList.Count > 0 &&
                (Visibility)VisibilityObj == Visibility.Collapsed)
            {
                SpeechMainWordClassObCollection.Clear();
                SpeechHauptWoerterTmp.SpeechMainWordClassList.ForEach(x => SpeechMainWordClassObCollection.Add(x));
                ToolTipListBox.ItemsSource = SpeechMainWordClassObCollection;
                ToolTipTextBlock.Text = MyApplication.SprachenDictionary["Str_Schluesselwoerter_Spracherkennung"];
                SpracherkennungAktiv = true;
            }
        }


        /// <summary>
        /// Unloads the grammars of any existing recognizer, then picks the DE or EN word file from
        /// SelectedLanguage and builds a new recognizer. If SprachInit reports failure, the field
        /// is set back to null and false is returned; otherwise it returns true.
        /// </summary>
        public bool SprachErkennungInitialisieren()
        {
            if (Speech_HauptWoerter != null && Speech_HauptWoerter.recognizer != null && Speech_HauptWoerter.recognizer.Grammars.Count() > 0)
            {
                Speech_HauptWoerter.recognizer.UnloadAllGrammars();
            }

            if (MyApplication.SelectedLanguage == "de-DE")
            {
                SprachErkennungXmlDateiMitPfad = StartupPath + "\\" + SprachErkennungXmlDatei_DE;
            }
            else
            {
                SprachErkennungXmlDateiMitPfad = StartupPath + "\\" + SprachErkennungXmlDatei_EN;
            }

            Speech_HauptWoerter = new SprachErkennung(this, SprachErkennungXmlDateiMitPfad, false);
            if (Speech_HauptWoerter != null)
            {
                if (!Speech_HauptWoerter.SprachInit())
                {
                    Speech_HauptWoerter = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the adapters again and selects the first entry, so a newly connected card shows up
        /// without a restart.
        /// </summary>
        private void buttonNetzwerkKartenNeuErmitteln_Click(object sender, RoutedEventArgs e)
        {
            NetzwerkAdapterErmitteln();
            if (comboBoxNetzwerkAdapter2.Items.Count > 0)
            {
                comboBoxNetzwerkAdapter2.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Clear empties listBoxSpeech but keeps SpeechLineCounter, so numbering carries on after a
        /// clear. Add numbers the line and scrolls to it. Because it touches a ListBox, it must run
        /// on the UI thread, as it does when called from WndProc.
        /// </summary>
        public void SpeechListBoxAktion(string MeldeStr, SPEECH_LISTBOX_AKTION AktionType)
        {
            if (AktionType == SPEECH_LISTBOX_AKTION.Clear)
            {
                listBoxSpeech.Items.Clear();
            }
            else if (AktionType == SPEECH_LISTBOX_AKTION.Add)
            {
                listBoxSpeech.Items.Add((SpeechLineCounter++).ToString() + " " + MeldeStr);
                if (listBoxSpeech.Items.Count > 0)
                {
                    listBoxSpeech.SelectedIndex = listBoxSpeech.Items.Count - 1;
                    listBoxSpeech.ScrollIntoView(listBoxSpeech.Items[listBoxSpeech.SelectedIndex]);
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when someone is subscribed; the names passed in are string
        /// literals and must match the property names exactly.
        /// </summary>
        private void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
            }
        }

        /// <summary>
        /// Forces the same redraw as the Repaint message, but without a log line.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Background = Brushes.Beige;
            this.UpdateLayout();
            this.Background = Brushes.White;
            this.UpdateLayout();
        }

    }
}
