/*
 * Loads command entries from an XML file, registers one window message per entry and runs a
 * System.Speech recogniser on the default microphone. In keyword mode each recognised phrase is
 * matched back to its entry and posted to the tool's window handle; in number mode only the
 * numbers 0 to 255 are recognised and logged. SprachInit must run after construction: it reloads
 * the list, registers the messages, then builds the grammar for the mode fixed in the constructor.
 * Every result and error reaches the main window's speech list box through a delegate queued on
 * that list box's dispatcher.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Speech.Recognition;

namespace WebServerWpf_1
{
    /// <summary>
    /// One command entry from the XML list: the spoken keyword, an optional number range, the name
    /// of the window message to send and its parameters.
    /// </summary>
    public class SpeechMainWordClass
    {
        /// <summary>
        /// Keyword as spoken; the recognised text, with any number cut off, is compared against it.
        /// </summary>
        private string _mainWordStr;

        /// <summary>
        /// Appended to the fixed prefix to form the name passed to RegisterWindowMessage, so the
        /// receiving tool must register the same name to get the same message id.
        /// </summary>
        private string _messageWordStr;

        /// <summary>
        /// Stays 0 until SprachInit stores the id returned by RegisterWindowMessage.
        /// </summary>
        private uint _registerMessageUint;

        /// <summary>
        /// Works as a switch: when above 0, the number spoken after the keyword is sent as lParam;
        /// this value itself is never sent.
        /// </summary>
        private uint _lParam;

        /// <summary>
        /// Sent unchanged as wParam when above 0, otherwise 0 is sent.
        /// </summary>
        private uint _wParam;

        /// <summary>
        /// Lower end of the spoken number range, inclusive; the range is only used when BereichMax
        /// is above 0 and above this value.
        /// </summary>
        private uint _bereichMin;

        private uint _bereichMax;



        public string MessageWordStr
        {
            get { return _messageWordStr; }
            set { _messageWordStr = value; }
        }

        public string MainWordStr
        {
            get { return _mainWordStr; }
            set { _mainWordStr = value; }
        }

        public uint BereichMax
        {
            get { return _bereichMax; }
            set { _bereichMax = value; }
        }

        public uint BereichMin
        {
            get { return _bereichMin; }
            set { _bereichMin = value; }
        }

        public uint WParam
        {
            get { return _wParam; }
            set { _wParam = value; }
        }

        public uint LParam
        {
            get { return _lParam; }
            set { _lParam = value; }
        }

        public uint RegisterMessageUint
        {
            get { return _registerMessageUint; }
            set { _registerMessageUint= value; }
        }       
 
        /// <summary>
        /// Starts every entry empty with no range, so an entry without range data produces only the
        /// plain keyword in the grammar.
        /// </summary>
        public SpeechMainWordClass()
        {
            ResetProperties();
        }

        public void ResetProperties()
        {
            MessageWordStr = string.Empty;
            MainWordStr = string.Empty;
            BereichMax = 0;
            BereichMin = 0;
            WParam = 0;
            LParam = 0;          
            RegisterMessageUint= 0;
        }

        public override string ToString()
        {
     
            string str = this.MainWordStr;
            // With MainWordStr "DB", min 1 and max 3 this gives "DB1 - DB3"; an equal or inverted
            // range shows the keyword alone.
            if (this.BereichMax > this.BereichMin)
            {
                str = string.Format("{0}{1} - {0}{2}", this.MainWordStr, this.BereichMin.ToString(), this.BereichMax.ToString());
            }

            return str;
        }

    }

    public class SpeechMainWordClassObservableCollection : System.Collections.ObjectModel.ObservableCollection<SpeechMainWordClass>
    {
        public SpeechMainWordClassObservableCollection()
        {
        }
    }

    /// <summary>
    /// Owns one recogniser whose mode, keywords or numbers, is chosen once by the constructor flag.
    /// </summary>
    class SprachErkennung
    {
        const byte OB_KENNUNG = 8;
        const byte DB_KENNUNG = 10;
        const byte FC_KENNUNG = 12;
        const byte FB_KENNUNG = 14;
        const byte SFC_KENNUNG = 13;
        const byte SFB_KENNUNG = 15;
        const byte SDB_KENNUNG = 11;
        const byte UDT_KENNUNG = 170;


        #region DLLIMPORTS
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);
        #endregion


        const string MESSAGE_STR_PRAEFIX = "WINSPS_S7_";


        /// <summary>
        /// Filled by SprachInit and searched in list order by the keyword handler, so the first
        /// matching entry wins.
        /// </summary>
        public List<SpeechMainWordClass> SpeechMainWordClassList;
   
        public string BefehlsWoerterXmlFileMitPfad;

        /// <summary>
        /// Replaced with a new engine each time the grammar is built.
        /// </summary>
        public SpeechRecognitionEngine recognizer;
        
        /// <summary>
        /// Supplies the language dictionary for messages, the speech list box and the target window
        /// handle WinspsHandle.
        /// </summary>
        WebServerMainWindow Parent;

        bool IstZahlenClass;
        
        #region MainWin_ListBoxAktion-Delegate
        delegate void MainWin_ListBoxAktionDelegate(string MeldeStr, SPEECH_LISTBOX_AKTION AktionType);

        /// <summary>
        /// Queued with BeginInvoke so the list box is updated on its own UI thread, whatever thread
        /// raised the recognition event.
        /// </summary>
        MainWin_ListBoxAktionDelegate MainWinListBoxAktionDelegate;
	    #endregion

        /// <summary>
        /// Only stores settings; nothing is loaded or recognised until SprachInit is called.
        /// </summary>
        public SprachErkennung(WebServerMainWindow _Parent, string _BefehlsWoerterXmlFileMitPfad, bool _IstZahlenClass)
        {
            Parent = _Parent;

            IstZahlenClass = _IstZahlenClass;

            SpeechMainWordClassList = new List<SpeechMainWordClass>();

            BefehlsWoerterXmlFileMitPfad = _BefehlsWoerterXmlFileMitPfad;

            #region Delegates
            //Delegate erstellen zur Anzeige von Meldungen in der Mainwindow-ListBox
            MainWinListBoxAktionDelegate = new MainWin_ListBoxAktionDelegate(ListBoxAktion);
            #endregion
        }

        /// <summary>
        /// Returns false after logging a message when the file is missing, cannot be read, or
        /// building the grammar throws.
        /// </summary>
        public bool SprachInit()
        {

            if (!System.IO.File.Exists(BefehlsWoerterXmlFileMitPfad))
            {
                string StrTmp1 = string.Format(Parent.MyApplication.SprachenDictionary["Str_Fehler_Datei_Nicht_vorhanden"], BefehlsWoerterXmlFileMitPfad);
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, StrTmp1, SPEECH_LISTBOX_AKTION.Add);
                return (false);
            }

            // Cleared first so that calling SprachInit again reloads the list instead of appending
            // duplicates.
            SpeechMainWordClassList.Clear();
            // A file that is not well-formed throws; it is reported like any other load failure.
            bool Geladen;
            try
            {
                Geladen = TwUtilClass.GetKeyWordsFromXML(BefehlsWoerterXmlFileMitPfad, SpeechMainWordClassList);
            }
            catch (Exception)
            {
                Geladen = false;
            }
            if (!Geladen)
            {
                string StrTmp1 = string.Format(Parent.MyApplication.SprachenDictionary["Str_Fehler_Auswerten_Datei"], BefehlsWoerterXmlFileMitPfad);
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, StrTmp1, SPEECH_LISTBOX_AKTION.Add);
                return (false);
            }

            int i;
            // RegisterWindowMessage returns the same id for the same name in every process, which
            // is how the other program recognises the message; entries with the same message word
            // share an id.
            for (i = 0; i < SpeechMainWordClassList.Count(); i++)
            {
                SpeechMainWordClassList.ElementAt(i).RegisterMessageUint = RegisterWindowMessage(MESSAGE_STR_PRAEFIX + SpeechMainWordClassList[i].MessageWordStr);
            }

            bool RetVal = false;
            // This catch also covers number mode, since Set_ZahlenWoerter has no handlers of its
            // own.
            try
            {
                if (IstZahlenClass)
                {
                    Set_ZahlenWoerter();
                    RetVal = true;
                }
                else
                {
                    RetVal = Set_HauptWoerter();
                }
            }
            catch (Exception)
            {
                string StrTmp2 = Parent.MyApplication.SprachenDictionary["Str_Exception_occured"];
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, StrTmp2, SPEECH_LISTBOX_AKTION.Add);
                return (false);
            }

            return (RetVal);

        }


        /// <summary>
        /// Builds a one-level choice grammar of all keywords and starts continuous recognition;
        /// returns false if the engine or the audio input cannot be set up.
        /// </summary>
        private bool Set_HauptWoerter()
        {
            // The old engine's grammars are unloaded and the engine is released, with its audio
            // input and recognition, before a new engine replaces it.
            if (recognizer != null)
            {
                if (recognizer.Grammars.Count() > 0)
                {
                    recognizer.UnloadAllGrammars();
                }
                recognizer.Dispose();
            }
            recognizer = null;

            try
            {
                recognizer = new SpeechRecognitionEngine();
            }
            catch (Exception e)
            {
                string StrTmp2 = string.Format(Parent.MyApplication.SprachenDictionary["Str_Exception_occured_SpeechRecognitionEngine"], e.Message);
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, StrTmp2, SPEECH_LISTBOX_AKTION.Add);
                return (false);
            }

            try
            {
                recognizer.SetInputToDefaultAudioDevice();
            }
            catch (Exception e)
            {
                string StrTmp2 = string.Format(Parent.MyApplication.SprachenDictionary["Str_Exception_occured_SetInputToDefaultAudioDevice"], e.Message);
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, StrTmp2, SPEECH_LISTBOX_AKTION.Add);
                return (false);
            }

            //Hinzufügen des EventHandlers, EventHandler wird beim Erkennen eines Textes aufgerufen
            recognizer.SpeechRecognized += new EventHandler<SpeechRecognizedEventArgs>(recognizer_SpeechRecognizedHauptwoerter);

            Choices TmpChoices = new Choices();

            int i = 0;
            uint j = 0;
            // A ranged entry adds one phrase per number: "DB" with range 1 to 3 adds "DB1", "DB2"
            // and "DB3"; any other entry adds the keyword alone.
            for (i = 0; i < this.SpeechMainWordClassList.Count; i++)
            {
                if ((this.SpeechMainWordClassList[i].BereichMax > 0) && (this.SpeechMainWordClassList[i].BereichMin < this.SpeechMainWordClassList[i].BereichMax))
                {
                    for (j = this.SpeechMainWordClassList[i].BereichMin; j <= this.SpeechMainWordClassList[i].BereichMax; j++)
                    {
                        TmpChoices.Add(this.SpeechMainWordClassList[i].MainWordStr + j.ToString());
                    }
                }
                else
                {
                    TmpChoices.Add(this.SpeechMainWordClassList[i].MainWordStr);
                }
            }
            GrammarBuilder gBuilder = new GrammarBuilder(TmpChoices);

            // Grammar erstellen
            Grammar myGram = new Grammar(gBuilder);

            // aktive Grammatiken löschen
            recognizer.UnloadAllGrammars();

            // neue Grammar laden
            recognizer.LoadGrammar(myGram);

            // Die Spracherkennung auf "Mehrfach" gestellt,
            // wenn auf "Single" gestellt, dann wird die EventHandler Methode nur einmal aufgerufen
            recognizer.RecognizeAsync(RecognizeMode.Multiple);

            // Recognition runs on in the background after this returns; results arrive in
            // recognizer_SpeechRecognizedHauptwoerter.
            return (true);
        }

        /// <summary>
        /// Every result is logged with its confidence before any matching, including phrases that
        /// send nothing.
        /// </summary>
        private void recognizer_SpeechRecognizedHauptwoerter(object sender, SpeechRecognizedEventArgs e)
        {
            string TmpStr = e.Result.Text + " (" + e.Result.Confidence + ")";
            Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, TmpStr, SPEECH_LISTBOX_AKTION.Add);

            // These words are handled locally with the Clear action and an empty text, and no
            // message is posted; like all words, they are only heard if the XML list contains
            // them.
            if (e.Result.Text == "Loeschen" || e.Result.Text == "Delete")
            {
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, "", SPEECH_LISTBOX_AKTION.Clear);
                return;
            }

            // Recognised but deliberately without any effect beyond the log line above.
            if (e.Result.Text == "Beenden")
            {
                return;
            }

            // Without a handle to the tool nothing can be posted, so only an error line is logged.
            if (Parent.WinspsHandle == IntPtr.Zero)
            {
                Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, Parent.MyApplication.SprachenDictionary["Str_Fehler_kann_WinSPSS7_nicht_finden"], SPEECH_LISTBOX_AKTION.Add);
                return;
            }
            string TmpCommandStr = e.Result.Text;
            // If the helper returns 8 for "Baustein12", the command becomes "Baustein"; a negative
            // index keeps the whole text.
            int Index = TwUtilClass.GetIndexErsteZahlImString(e.Result.Text);
            if (Index >= 0)
            {
                TmpCommandStr = e.Result.Text.Remove(Index);
            }

            int i = 0,
                res;
            uint wparam, lparam;

            for (i = 0; i < SpeechMainWordClassList.Count(); i++)
            {
                // Case-insensitive comparison of the spoken command with the whole MainWordStr.
                res = String.Compare(TmpCommandStr, SpeechMainWordClassList[i].MainWordStr, true);
                if (res == 0)
                {
                    wparam = 0;
                    lparam = 0;
                    if (SpeechMainWordClassList[i].WParam > 0)
                    {
                        wparam = SpeechMainWordClassList[i].WParam;
                    }

                    // The number is the text after MainWordStr: "DB12" with MainWordStr "DB" gives
                    // lParam 12. If parsing fails, lparam is 0; when LParam is 0, no parsing
                    // happens and lparam stays 0.
                    if ((SpeechMainWordClassList[i].LParam > 0) && (!UInt32.TryParse(e.Result.Text.Substring(SpeechMainWordClassList[i].MainWordStr.Length), out lparam)))
                    {
                        lparam = 0;
                    }

                    // PostMessage queues the message and returns at once; its result is not
                    // checked, and the log line is written either way.
                    PostMessage(Parent.WinspsHandle, SpeechMainWordClassList[i].RegisterMessageUint, new UIntPtr(wparam), new IntPtr(lparam));
                    Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, MESSAGE_STR_PRAEFIX + SpeechMainWordClassList[i].MainWordStr + " " + wparam.ToString() + " " + lparam.ToString() + " ID: " + SpeechMainWordClassList[i].RegisterMessageUint.ToString() + " HandleID: " + Parent.WinspsHandle.ToString(), SPEECH_LISTBOX_AKTION.Add);

                    return;
                }
            }
        }

        /// <summary>
        /// In number mode results are only logged; nothing is posted.
        /// </summary>
        private void recognizer_SpeechRecognizedZahlen(object sender, SpeechRecognizedEventArgs e)
        {
            string TmpStr = e.Result.Text + " (" + e.Result.Confidence + ")";
            Parent.listBoxSpeech.Dispatcher.BeginInvoke(MainWinListBoxAktionDelegate, TmpStr, SPEECH_LISTBOX_AKTION.Add);
        }

        /// <summary>
        /// Exceptions from creating the engine or opening the microphone propagate to the catch in
        /// SprachInit.
        /// </summary>
        private void Set_ZahlenWoerter()
        {
            if (recognizer != null)
            {
                recognizer.Dispose();
            }
            recognizer = null;

            recognizer = new SpeechRecognitionEngine();

            recognizer.SetInputToDefaultAudioDevice();

            //Hinzufügen des EventHandlers, EventHandler wird beim Erkennen eines Textes aufgerufen
            recognizer.SpeechRecognized += new EventHandler<SpeechRecognizedEventArgs>(recognizer_SpeechRecognizedZahlen);

            Choices TmpChoices = new Choices();
            int i = 0;
            // Adds 256 phrases, "0" through "255".
            for (i = 0; i <= 255; i++ )
            {
                TmpChoices.Add(i.ToString());
            }
     
            GrammarBuilder gBuilder = new GrammarBuilder(TmpChoices);

            // Grammar erstellen
            Grammar myGram = new Grammar(gBuilder);

            // aktive Grammatiken löschen
            recognizer.UnloadAllGrammars();

            // neue Grammar laden
            recognizer.LoadGrammar(myGram);

            // Die Spracherkennung auf "Mehrfach" gestellt,
            // wenn auf "Single" gestellt, dann wird die EventHandler Methode nur einmal aufgerufen
            recognizer.RecognizeAsync(RecognizeMode.Multiple);
        }


        /// <summary>
        /// Runs on the UI thread via the dispatcher and hands the action on to the main window.
        /// </summary>
        private void ListBoxAktion(string MeldeStr, SPEECH_LISTBOX_AKTION AktionType)
        {
            Parent.SpeechListBoxAktion(MeldeStr, AktionType);
        }
    }
}
