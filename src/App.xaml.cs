/*
 * Picks the UI language at startup and loads a key-to-text dictionary for it from an XML file
 * beside the executable. Every set of SelectedLanguage reloads SprachenDictionary from that file,
 * so the constructor already loads German, and OnStartup may load it again from a command-line
 * argument or the thread's UI culture, falling back to en-US.
 */
namespace WebServerWpf_1 {
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Collections.Generic;
	using System.Linq;

	using System.IO;
	using System.Threading;
	using System.Xml;

///	<summary>
///	Interaction logic for App.xaml
///	</summary>
public partial class WPFWebServerToolApp : Application {

	public static string AppName = "WS7V5 Webserver and Speech Tool";
	public static string UISprachenXmlFile = "UISprachen_1.xml";

	public string[] Parameter;

	public string DefaultLanguage;

	public WPFWebServerToolApp() {
		DefaultLanguage = "de-DE";
		SelectedLanguage = DefaultLanguage;
	}
	string _SelectedLanguage;

	Dictionary<string, string> _sprachenDictionary;

	public Dictionary<string, string> SprachenDictionary {
		get {
			return _sprachenDictionary;
		}
		set {
			_sprachenDictionary = value;
		}
	}


	public string SelectedLanguage
	{
		get
		{
			return _SelectedLanguage;
		}
		set
		{
			_SelectedLanguage = value;
			// Each assignment rereads the file; if the file is missing, a message box appears and
			// the dictionary becomes null.
			SprachenDictionary = GetTranslatedDictionaryFromXML(_SelectedLanguage);
		}
	}

	//--------------------------
	// wenn kein Arg , dann das aktuell gesetzte Singprache bzw. die aktuelle Spracheinstellung benutzen
	// und sonst als Default en-US
	protected override void OnStartup(StartupEventArgs e)
	{
			if (e.Args.Count()>0)
			{
				Parameter=e.Args;
				// Only the first argument counts, and anything but "de-DE" gives en-US, e.g.
				// "fr-FR" becomes en-US.
				if (Parameter[0] == "de-DE")
				{
					SelectedLanguage = "de-DE";
				}
				else
				{
					SelectedLanguage = "en-US";
				}
			}
			else
			{
				SelectedLanguage = Thread.CurrentThread.CurrentUICulture.Name;
				// Only exact culture names pass, so "de-AT" also ends as en-US.
				if (SelectedLanguage != "de-DE" && SelectedLanguage!="en-US")
				{
					SelectedLanguage = "en-US";
				}
			}
	}


	/// --------------Holt das Language Dictionary aus der XML-Datei für aktuelle Sprache--------------
	public Dictionary<string, string> GetTranslatedDictionaryFromXML(string language) {
		string dirExeFile;
		dirExeFile = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
		string filename = dirExeFile + "\\" + UISprachenXmlFile;

		if (!File.Exists(filename)) {
			MessageBox.Show("Error: Can not find the language-file!" + "\n" + filename, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
			return null;
		}

		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		// Load sits outside the try, so its errors are not rewrapped with the file name.
		doc.Load(filename);
		Dictionary<string, string> resultDictionary = new Dictionary<string, string>();
		string value = null;
		string key = null;
		try {
			// Expected layout is root GesamtTexte, then groups, then key elements named by the
			// key, each holding one child per language whose text is the value, with "~n~" turned
			// into a newline.
			foreach (XmlNode FoundNode in doc.SelectNodes("GesamtTexte")) {
				foreach (XmlNode GruppenNode in FoundNode.ChildNodes) {
					foreach (XmlNode KeyNode in GruppenNode.ChildNodes) {

						foreach (XmlNode SprachNode in KeyNode.ChildNodes) {
							if (language == SprachNode.Name) {

								value = SprachNode.InnerText.Replace("~n~", "\n");
							}

						}

						key = KeyNode.Name;
						// Keys without a child for the language are skipped; a key name repeated
						// in another group makes Add throw.
						if (key != null && value != null) {
							resultDictionary.Add(key, value);

						}
						key = null;
						value = null;

					}

				}

			}

		} catch (System.Exception e1) {
			throw new System.Exception("Error - " + filename + ": " + e1.Message);
		}
		return resultDictionary;
	}

}
}
