/*
 * An observable list of MyIPv4NetworkAdapterClass entries, so WPF bindings see additions and
 * removals.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;

namespace WebServerWpf_1
{
    public class MyIPv4NetworkAdapterListClass : ObservableCollection<MyIPv4NetworkAdapterClass>
    {
        public MyIPv4NetworkAdapterListClass() : base()
        {

        }
    }
}
