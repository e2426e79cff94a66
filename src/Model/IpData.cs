using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;

namespace EspressivoMaster.Model
{
    /// <summary>
    /// The saved device addresses behind the connect dialog. Each row is kept as a
    /// "name;address" line in a text file in the user's application data folder, read when the
    /// list is created and written after each add or remove.
    /// </summary>
    public class IpData : INotifyPropertyChanged
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EspressivoMaster", "IpData.txt");

        private readonly List<string> _names = new List<string>();
        private readonly List<string> _addresses = new List<string>();
        private int _ipListSelected;
        private string _currentIp;
        private string _newDatasetName = "";

        public IpData()
        {
            IpList = new ObservableCollection<string>();

            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int separator = line.LastIndexOf(';');
                    AddRow(line.Substring(0, separator), line.Substring(separator + 1));
                }
            }
            else
            {
                // Rows 0 to 4 are the first device addresses; row 5 points the program at this
                // machine.
                for (int i = 1; i <= 5; i++)
                {
                    AddRow("Device " + i, "192.168.0.10" + i);
                }
                AddRow("Localhost", "127.0.0.1");
            }

            IpListSelected = 0;
        }

        /// <summary>
        /// One row per saved address, shown as its name and address.
        /// </summary>
        public ObservableCollection<string> IpList { get; set; }

        /// <summary>
        /// Choosing a row that exists makes its address the current one.
        /// </summary>
        public int IpListSelected
        {
            get { return _ipListSelected; }
            set
            {
                _ipListSelected = value;
                if (value >= 0 && value < _addresses.Count)
                {
                    CurrentIp = _addresses[value];
                }
                OnPropertyChanged("IpListSelected");
            }
        }

        /// <summary>
        /// The address the connection is made to. The dialog edits it directly.
        /// </summary>
        public string CurrentIp
        {
            get { return _currentIp; }
            set { _currentIp = value; OnPropertyChanged("CurrentIp"); }
        }

        public string NewDatasetName
        {
            get { return _newDatasetName; }
            set { _newDatasetName = value; OnPropertyChanged("NewDatasetName"); }
        }

        public void AddIpDataset(string name, IPAddress address)
        {
            AddRow(name, address.ToString());
            Save();
            IpListSelected = IpList.Count - 1;
        }

        public void RemoveIpDataset()
        {
            int index = IpListSelected;
            _names.RemoveAt(index);
            _addresses.RemoveAt(index);
            IpList.RemoveAt(index);
            Save();
            IpListSelected = index - 1;
        }

        /// <summary>
        /// Drops the leading zeros of each dotted part, so that IPAddress.Parse can't read a part
        /// such as "010" as octal: "192.168.001.010" gives "192.168.1.10", and "000" gives "0".
        /// </summary>
        public string IpAddressLeadingZeroRemoval(string ip)
        {
            return string.Join(".", ip.Split('.').Select(part => part.TrimStart('0') == "" ? "0" : part.TrimStart('0')));
        }

        private void AddRow(string name, string address)
        {
            _names.Add(name);
            _addresses.Add(address);
            IpList.Add(name + " (" + address + ")");
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, _names.Select((name, i) => name + ";" + _addresses[i]));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string text)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(text));
        }
    }
}
