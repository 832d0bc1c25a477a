/*
 * Holds the display strings for one IPv4 network adapter and raises PropertyChanged on every
 * property set, so bound views can refresh.
 */
using System.ComponentModel;

namespace WebServerWpf_1 {
	public class MyIPv4NetworkAdapterClass : INotifyPropertyChanged {
		public string AdapterName {
			get {return _adapterName;}
			set	{_adapterName = value; Changed("AdapterName");}
			}

		private string _adapterName;

		public string AdapterBeschreibung {
			get {return _adapterBeschreibung;}
			set {_adapterBeschreibung = value; Changed("AdapterBeschreibung");}
			}

		private string _adapterBeschreibung;

		public string AdapterStatusStr {
			get {return _adapterStatusStr;}
			set {_adapterStatusStr = value; Changed("AdapterStatusStr");}
			}

		private string _adapterStatusStr;

		public string AdapterIpv4AdresseStr {
			get {return _adapterIpv4AdresseStr;}
			set {_adapterIpv4AdresseStr = value; Changed("AdapterIpv4AdresseStr");}
			}

		private string _adapterIpv4AdresseStr;

		/// <summary>
		/// The constructor assigns through the setters, but no handler can be attached yet, so no
		/// event reaches anyone.
		/// </summary>
		public MyIPv4NetworkAdapterClass(string adapterName, string adapterBeschreibung, string adapterIpv4AdresseStr, string adapterStatusStr) {
			this.AdapterName = adapterName;
			this.AdapterBeschreibung = adapterBeschreibung;
			this.AdapterIpv4AdresseStr = adapterIpv4AdresseStr;
			this.AdapterStatusStr = adapterStatusStr;
			}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The names passed in are literals and must match the property names exactly, or bindings
		/// will not update; the event fires even when the value did not change.
		/// </summary>
		private void Changed(string PropertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
				}
			}

		}
	}
