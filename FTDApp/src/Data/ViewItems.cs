using System.ComponentModel;
using MMO.FTD;

namespace FTDApp.Data
{
    /// <summary>
    /// One name/value row of a reading. Pages update rows in place, so each change notifies.
    /// </summary>
    public class NetworkDataViewItem : INotifyPropertyChanged
    {
        private string name;
        private string itemValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return this.name; }
            set
            {
                this.name = value;
                this.NotifyPropertyChanged("Name");
            }
        }

        public string ItemValue
        {
            get { return this.itemValue; }
            set
            {
                this.itemValue = value;
                this.NotifyPropertyChanged("ItemValue");
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One band of the band-locking list. Id is 1-based: band Id sets bit Id - 1 of its mask.
    /// </summary>
    public class BandViewItem
    {
        public BandViewItem(string name, int id, bool selected, bool isLteBand, FtdNetworkMode networkMode)
        {
            this.Name = name;
            this.Id = id;
            this.Selected = selected;
            this.IsLteBand = isLteBand;
            this.NetworkMode = networkMode;
        }

        public string Name { get; private set; }

        public int Id { get; private set; }

        /// <summary>
        /// Whether the band is locked in and usable in the current network mode.
        /// </summary>
        public bool Selected { get; private set; }

        public bool IsLteBand { get; private set; }

        /// <summary>
        /// The technology the band belongs to.
        /// </summary>
        public FtdNetworkMode NetworkMode { get; private set; }
    }
}
