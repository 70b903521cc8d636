using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Lumia.TracingLib;

namespace FTDApp.Data
{
    /// <summary>
    /// One entry of the app's menu: a reading, a settings view or the test page, chosen by UniqueId.
    /// </summary>
    [DataContract]
    public class FtdAppDataItem : INotifyPropertyChanged
    {
        private RuntimeDataSource runtimeData;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public string UniqueId { get; set; }

        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Seconds between two readings on the item's page.
        /// </summary>
        [DataMember]
        public int PollingPeriod { get; set; }

        /// <summary>
        /// The rows the item's page shows; updated in place on each reading.
        /// </summary>
        public ObservableCollection<NetworkDataViewItem> MonitoringDataItems { get; private set; }

        /// <summary>
        /// The bands the settings page lists.
        /// </summary>
        public ObservableCollection<BandViewItem> Bands { get; private set; }

        /// <summary>
        /// Set by the pages once the data source has started; notifies, since the settings page
        /// binds through it.
        /// </summary>
        public RuntimeDataSource RuntimeData
        {
            get { return this.runtimeData; }
            set
            {
                this.runtimeData = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("RuntimeData"));
                }
            }
        }

        public FtdAppDataItem()
        {
            CreateCollections(new StreamingContext());
        }

        /// <summary>
        /// The serializer doesn't run the constructor, so the collections are made here too.
        /// </summary>
        [OnDeserializing]
        private void CreateCollections(StreamingContext context)
        {
            MonitoringDataItems = new ObservableCollection<NetworkDataViewItem>();
            Bands = new ObservableCollection<BandViewItem>();
        }
    }

    /// <summary>
    /// A group of items: one section of the hub.
    /// </summary>
    [DataContract]
    public class FtdAppDataGroup
    {
        [DataMember]
        public string UniqueId { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public ObservableCollection<FtdAppDataItem> Items { get; set; }
    }

    /// <summary>
    /// The app's groups and items, read once from FtdAppData.json, embedded beside this file. Every
    /// page gets the same objects.
    /// </summary>
    public sealed class FtdAppDataSource
    {
        private static readonly object loadLock = new object();
        private static ObservableCollection<FtdAppDataGroup> groups;

        private static ObservableCollection<FtdAppDataGroup> Groups
        {
            get
            {
                lock (loadLock)
                {
                    if (groups == null)
                    {
                        Tracer.Print("FtdAppDataSource: reading FtdAppData.json");
                        Assembly assembly = typeof(FtdAppDataSource).GetTypeInfo().Assembly;
                        string name = assembly.GetManifestResourceNames().First(n => n.EndsWith("FtdAppData.json", StringComparison.Ordinal));
                        using (Stream stream = assembly.GetManifestResourceStream(name))
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ObservableCollection<FtdAppDataGroup>));
                            groups = (ObservableCollection<FtdAppDataGroup>)serializer.ReadObject(stream);
                        }
                    }
                    return groups;
                }
            }
        }

        public static Task<IEnumerable<FtdAppDataGroup>> GetGroupsAsync()
        {
            Tracer.Enter("FtdAppDataSource.GetGroupsAsync()");
            IEnumerable<FtdAppDataGroup> result = Groups;
            Tracer.Exit("FtdAppDataSource.GetGroupsAsync()");
            return Task.FromResult(result);
        }

        /// <summary>
        /// The group with this UniqueId, or null.
        /// </summary>
        public static Task<FtdAppDataGroup> GetGroupAsync(string uniqueId)
        {
            Tracer.Enter("FtdAppDataSource.GetGroupAsync()");
            FtdAppDataGroup result = Groups.FirstOrDefault(group => group.UniqueId == uniqueId);
            Tracer.Exit("FtdAppDataSource.GetGroupAsync()");
            return Task.FromResult(result);
        }

        /// <summary>
        /// The item with this UniqueId in any group, or null.
        /// </summary>
        public static Task<FtdAppDataItem> GetItemAsync(string uniqueId)
        {
            Tracer.Enter("FtdAppDataSource.GetItemAsync()");
            FtdAppDataItem result = Groups.SelectMany(group => group.Items).FirstOrDefault(item => item.UniqueId == uniqueId);
            Tracer.Exit("FtdAppDataSource.GetItemAsync()");
            return Task.FromResult(result);
        }
    }
}
