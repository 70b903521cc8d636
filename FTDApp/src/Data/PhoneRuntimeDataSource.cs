/*
 * Holds the phone's radio settings (band masks, network mode, ENS, CMAS, SMS storage limit) and a
 * list of modem monitors, shared through a lazily created instance. Creating the instance starts a
 * background task with three steps: it starts the FTD service through ServiceClientInterface,
 * reads the current radio values into fields through NetworkDataServiceClient, then enables the
 * modem mask. Each step runs only if the one before it reported success. GetInstance hands out the
 * instance only after that static task has run to completion, and the success flags tell callers
 * which steps worked. The ENS, CMAS and SMS storage setters write to the modem first, and only
 * update the local value and raise a change notification when that call returns true. Band
 * defaults and version info are kept through GetSettingsValue and SetSettingsValue.
 */
using MMO.FTD;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using Lumia.TracingLib;

namespace FTDApp.Data
{
    /// <summary>
    /// Implements INotifyPropertyChanged so views bound to EnsMode, CmasRmtStatus and
    /// IsSMSStorageLimited refresh after a successful modem write; the other properties here raise
    /// no notification.
    /// </summary>
    public class PhoneRuntimeDataSource : RuntimeDataSource, INotifyPropertyChanged 
    {
        #region Class data
        /// <summary>
        /// Set only by GetInstance on its first call; the constructor does not assign it, so an
        /// object made directly with new is not the one GetInstance returns, yet it still starts an
        /// init task and replaces the static task.
        /// </summary>
        private static PhoneRuntimeDataSource Instance = null;
        /// <summary>
        /// Filled in the constructor with one object of each monitor type and searched by
        /// GetDataMonitorSource; nothing in this class removes entries.
        /// </summary>
        private ObservableCollection<MonitoringBase> monitoringDataSources;
        
        /// <summary>
        /// Read by the ENS, CMAS and SMS storage setters to pick the SIM; InitDataSourcesAsync and
        /// SetModemMask pass 0 instead of this value.
        /// </summary>
        private int subscription;
        /// <summary>
        /// These five fields are filled through out arguments of the reads in InitDataSourcesAsync
        /// and otherwise change only through their property setters, which never reach the modem.
        /// </summary>
        private int networkMode;
        private long lteLockedBands;
        private long umtsLockedBands;
        private long lteTunedBands;
        private long umtsTunedBands;
        /// <summary>
        /// Raw ENS value from the modem; EnsMode treats 0 as off and any other value as on, while
        /// its setter stores only 0 or 1.
        /// </summary>
        private int ensMode;
        /// <summary>
        /// True when the last CMAS read returned 1u or the last successful write asked for true;
        /// every other read value maps to false.
        /// </summary>
        private bool cmasRmtStatus;
        /// <summary>
        /// Written by the IsSMSStorageLimited setter, but its getter reads the persisted setting
        /// rather than this field.
        /// </summary>
        private bool isSMSStorageLimited;

        /// <summary>
        /// Backing fields for the per-area init results; InitDataSourcesAsync sets all four true on
        /// entry and clears each one on a failure in its area.
        /// </summary>
        private bool bandLockInitStatus;
        private bool ensModeInitStatus;
        private bool cmasRmtInitStatus;
        private bool nviInitStatus;
        #endregion

        /// <summary>
        /// Any exception is only traced, so a failed monitor construction leaves a partial list,
        /// skips InitFtdService and starts no start-up task.
        /// </summary>
        public PhoneRuntimeDataSource()
        {
            Tracer.Enter("PhoneRuntimeDataSource()");

            try
            {
                // Init all monitoring data sources
                monitoringDataSources = new ObservableCollection<MonitoringBase>();
                
                // Seventeen monitors; this order is the order GetDataMonitorSource scans, so if
                // two share an itemId the earlier one wins.
                monitoringDataSources.Add(new ActiveNetworkMonitor());
                monitoringDataSources.Add(new AmrMonitor());
                monitoringDataSources.Add(new GprsMonitor());
                monitoringDataSources.Add(new GsmMonitor());
                monitoringDataSources.Add(new _3gDchStatusMonitor());
                monitoringDataSources.Add(new _3gNeighborListStatusMonitor());
                monitoringDataSources.Add(new _3gReselectionStatusMonitor());
                monitoringDataSources.Add(new QosMonitor());
                monitoringDataSources.Add(new UiccMonitor());
                monitoringDataSources.Add(new LteGsmNeighborsMonitor());
                monitoringDataSources.Add(new LteInterNeighborsMonitor());
                monitoringDataSources.Add(new LteIntraNeighborsMonitor());
                monitoringDataSources.Add(new LteMonitor());
                monitoringDataSources.Add(new LteWcdmaNeighborsMonitor());
                monitoringDataSources.Add(new WcdmaMonitor());
                monitoringDataSources.Add(new ActiveSystemInfoMonitor());
                monitoringDataSources.Add(new ActiveRxTxInfoMonitor());   

                // Called last so the background init starts only once the monitor list exists; the
                // constructor returns without waiting for it.
                InitFtdService();
            }
            catch (Exception e)
            {
                Tracer.Print("PhoneRuntimeDataSource() -- Exception happened");
                Tracer.Error(e);
            }
            Tracer.Exit("PhoneRuntimeDataSource()");
        }

        #region Public properties/methods
		
        /// <summary>
        /// Initializes FTD service
        /// </summary>
        /// <note>
        /// These methods are currently synchronous so it is possible this initialization cannot really
        /// fail also. Howver, we still want to be prepared for potential failures and to time this operation
        /// so that we can show splash screen as long as needed. We could have just scheduled things to run
        /// inparallel but decided to keep things as simple as possible.
        /// </note>
        public void InitFtdService()
        {
            // Returns as soon as the task is scheduled; completion is observed through
            // FtdServiceInitAppStartTask, which GetInstance polls.
            Tracer.Enter("PhoneRuntimeDataSource.InitFtdService()");

            try
            {
                ServiceClientInterface ftdInterface = ServiceClientInterface.GetInstance();

                // A fresh source on every call; its token is passed only to Task.Run and is not
                // checked inside the lambda, so cancelling can only stop a task that has not
                // started yet.
                FtdServiceInitCancelToken = new CancellationTokenSource();
                CancellationToken cancelToken = FtdServiceInitCancelToken.Token;

                // Cleared before the task starts so values left by an earlier run are not read as
                // results of this one.
                FtdServiceInitDuringAppStartSucceeded = false;
                InitDataSourcesDuringAppStartSucceeded = false;

                // With no interface no task is created, so FtdServiceInitAppStartTask keeps its
                // previous value (null on first start) and GetInstance keeps returning null.
                if (ftdInterface != null)
                {
                    try
                    {
                        // Exceptions thrown inside the lambda fault the task instead of reaching
                        // the catch below, and a faulted task makes GetInstance return null.
                        // Example: the service starts but one band read fails, so
                        // InitDataSourcesDuringAppStartSucceeded is false, SetModemMask is
                        // skipped, and the task still completes normally.
                        FtdServiceInitAppStartTask = Task.Run(async () =>
                        {
                            FtdServiceInitDuringAppStartSucceeded = await ftdInterface.InitServiceTriggerStartUp();
                            
                            if (FtdServiceInitDuringAppStartSucceeded)
                            {
                                Tracer.Print("RPC init succeeded");
                            }
                            else
                            {
                                Tracer.Print("RPC init failed");
                            }

                            // Initialize the datasources
                            if (FtdServiceInitDuringAppStartSucceeded)
                            {
                                InitDataSourcesDuringAppStartSucceeded = await InitDataSourcesAsync();
                                if (InitDataSourcesDuringAppStartSucceeded)
                                {
                                    Tracer.Print("Init data sources succeeded");
                                }
                                else
                                {
                                    Tracer.Print("Init data sources failed");
                                }
                            }
                            // This flag was reset to false above and the reads are skipped when
                            // the service failed, so the mask is enabled only after both earlier
                            // steps succeeded; a failed mask step is only traced and changes no
                            // flag.
                            if (InitDataSourcesDuringAppStartSucceeded)
                            {
                                bool setModemMaskResult = await SetModemMask(true);
                                if (setModemMaskResult)
                                {
                                    Tracer.Print("Enabling ModemMask succeeded");
                                }
                                else
                                {
                                    Tracer.Print("Enabling ModemMask failed!");
                                }
                            }
                        }, cancelToken);

                    }
                    catch (Exception e)
                    {
                        // Catches only a synchronous failure of Task.Run itself, not failures of
                        // the work it schedules.
                        Tracer.Print("Exception happened with FtdServiceInitAppStartTask");
                        Tracer.Error(e);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Print("InitFtdService(): Exception happened");
                Tracer.Error(e);
            }
            Tracer.Exit("PhoneRuntimeDataSource.InitFtdService()");
        }
       
        /// <summary>
        /// Gets the shared data source instance, or null if the app start initialization has not completed
        /// </summary>
        /// <returns>Data source instance or null</returns>
        public static PhoneRuntimeDataSource GetInstance()
        {
            Tracer.Enter("PhoneRuntimeDataSource.GetInstance()");

            // The first call creates the instance, which also starts the start-up task, so that
            // call returns null unless the task has already finished.
            if (PhoneRuntimeDataSource.Instance == null)
            {
                PhoneRuntimeDataSource.Instance = new PhoneRuntimeDataSource();
            }

            // This returns null whenever the start-up task is missing, still running, faulted or
            // was cancelled, so callers must retry. RanToCompletion only means the task finished;
            // whether the service and data sources came up is in
            // FtdServiceInitDuringAppStartSucceeded and InitDataSourcesDuringAppStartSucceeded.
            if (FtdServiceInitAppStartTask != null && FtdServiceInitAppStartTask.Status == TaskStatus.RanToCompletion)
            {
                Tracer.Exit("PhoneRuntimeDataSource.GetInstance(), RanToCompletion");
                return PhoneRuntimeDataSource.Instance;
            }
            Tracer.Exit("PhoneRuntimeDataSource.GetInstance() return null");
            return null;
        }

        /// <summary>
        /// Gets the monitoring data source with a specific ID
        /// </summary>
        public MonitoringBase GetDataMonitorSource(string ItemId)
        {
            Tracer.Enter("PhoneRuntimeDataSource.GetDataMonitorSource()");
            MonitoringBase monitor = null;

            try
            {
                // Linear scan using string ==, an ordinal case-sensitive comparison; the first
                // match is returned, a null ItemId matches a monitor whose itemId is null, and no
                // match yields null.
                foreach (MonitoringBase source in monitoringDataSources)
                {
                    if (source.itemId == ItemId)
                    {
                        monitor = source;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception during the scan is traced and the method returns any match found
                // before it, otherwise null.
                Tracer.Print("GetDataMonitorSource(): Exception happened");
                Tracer.Error(e);
            }

            Tracer.Exit("PhoneRuntimeDataSource.GetDataMonitorSource()");
            return monitor;
        }
		
        /// <summary>
        /// Whether FTD service instance for app start initialization has succeeded
        /// </summary>
        public bool FtdServiceInitDuringAppStartSucceeded
        {
            // Written from the background task; false from the start of InitFtdService until the
            // service start-up returns true.
            get;
            set;
        }

        /// <summary>
        /// Whether data sources were initialized successfully during app start
        /// </summary>
        public bool InitDataSourcesDuringAppStartSucceeded
        {
            // True only when every read in InitDataSourcesAsync succeeded; stays false when the
            // service start-up failed because the reads are then skipped.
            get;
            set;
        }
        #endregion

        #region Propertis
        /// <summary>
        /// Current subscription (SIM), 0 = SIM1, 1 = SIM2
        /// </summary>
        public int Subscription
        {
            // Plain get and set with no range check or notification; the setters send whatever
            // value is stored here.
            get
            {
                return this.subscription;
            }
            set
            {
                this.subscription = value;
            }
        }

        /// <summary>
        /// Network mode
        /// </summary>
        public override int NetworkMode
        {
            // The setter only changes the cached field; nothing is sent to the modem and no change
            // notification is raised.
            get
            {
                return this.networkMode;
            }
            set
            {
                this.networkMode = value;
            }
        }

        /// <summary>
        /// LTE locked bands
        /// </summary>
        public override long LTELockedBands
        {
            // Cached mask read in InitDataSourcesAsync; also the value copied into
            // LTEDefaultBandMask when defaults are refreshed.
            get
            {
                return this.lteLockedBands;
            }
            set
            {
                this.lteLockedBands = value;
            }
        }

        /// <summary>
        /// UMTS locked bands
        /// </summary>
        public override long UMTSLockedBands
        {
            // Cached mask read in InitDataSourcesAsync; also the value copied into
            // UMTSDefaultBandMask when defaults are refreshed.
            get
            {
                return this.umtsLockedBands;
            }
            set
            {
                this.umtsLockedBands = value;
            }
        }


        /// <summary>
        /// LTE tuned bands
        /// </summary>
        public override long LTETunedBands
        {
            // Cached value from InitDataSourcesAsync; setting it changes only the field.
            get
            {
                return this.lteTunedBands;
            }
            set
            {
                this.lteTunedBands = value;
            }
        }

        /// <summary>
        /// UMTS tuned bands
        /// </summary>
        public override long UMTSTunedBands
        {
            // Cached value from InitDataSourcesAsync; setting it changes only the field.
            get
            {
                return this.umtsTunedBands;
            }
            set
            {
                this.umtsTunedBands = value;
            }
        }

        /// <summary>
        /// ENS mode
        /// </summary>
        public override bool EnsMode
        {
            get
            {
                // Any non-zero raw value counts as on, so a modem value of 2 reads as true.
                if(this.ensMode == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            set
            {
                // Compares against the getter, so a request matching the current state skips the
                // modem call; with raw value 2, setting true does nothing.
                if (value != this.EnsMode)
                {
                    int modeToSet = 0;

                    if (value == true)
                    {
                        modeToSet = 1;
                    }
                    else
                    {
                        modeToSet = 0;
                    }

                    try
                    {
                        // A null client is skipped silently, and a false result or an exception
                        // leaves ensMode unchanged, so bound views keep showing the old state.
                        NetworkDataServiceClient client = NetworkDataServiceClient.InstanceInit();
                        if (client != null)
                        {
                            // Try to set ens mode
                            if (client.SetENSMode(this.Subscription, modeToSet) == true)
                            {
                                // The field takes the 1 or 0 just sent, replacing whatever raw
                                // value was read earlier.
                                this.ensMode = modeToSet;
                                this.NotifyPropertyChanged("EnsMode");
                                Tracer.Print("SetENSMode succeeded, value: "+value.ToString());
                            }
                            else
                            {
                                Tracer.Print("SetENSMode failed, value: "+value.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Print("Failed to set ENS mode");
                        Tracer.Error(e);
                    }
                }
            }
        }

        #region CMAS
        /// <summary>
        /// CMAS registration/deregistration status
        /// </summary>
        public override bool CmasRmtStatus
        {
            get
            {
                return this.cmasRmtStatus;
            }
            set
            {
                // A request equal to the current state makes no modem call and raises no
                // notification.
                if (value != this.CmasRmtStatus)
                {
                    uint deRegStatus = 0;
                    
                    if (value == true)
                    {
                        // True is sent as 1u, matching InitDataSourcesAsync, where only 1u maps
                        // back to true.
                        deRegStatus = 1u;
                    }
                    else
                    {
                        deRegStatus = 0u;
                    }

                    try
                    {
                        NetworkDataServiceClient client = NetworkDataServiceClient.InstanceInit();
                        if (client != null)
                        {
                            // Try to set cmas rmt status
                            if (client.SetCmasRmtStatus(this.Subscription, deRegStatus))
                            {
                                // Updated only after the modem accepts the change; a false result
                                // or exception keeps the old value and raises no notification.
                                this.cmasRmtStatus = value;
                                this.NotifyPropertyChanged("CmasRmtStatus");
                                Tracer.Print("SetCmasRmtStatus succeeded, value: "+value.ToString());
                            }
                            else
                            {
                                Tracer.Print("SetCmasRmtStatus failed, value: "+value.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Print("Failed to set cmas rmt message status");
                        Tracer.Error(e);
                    }
                }
            }
        }
        #endregion

        #region SMS storage
        /// <summary>
        /// SMS storage state
        /// </summary>
        public override bool IsSMSStorageLimited
        {
            get
            {
                // Reads the persisted setting, not the field, so the value survives restarts and
                // the setter compares against it.
                return this.GetSettingsValue<bool>(KEY_LIMIT_SMS_STORAGE);
            }
            set
            {
                if (value != this.IsSMSStorageLimited)
                {
                    try
                    {
                        NetworkDataServiceClient client = NetworkDataServiceClient.InstanceInit();
                        if (client != null)
                        {
                            // The modem is changed first; the setting and the notification follow
                            // only on true, and a false result is neither stored nor traced.
                            bool resultCode = client.SetMessageMemoryStatus(this.Subscription, value);
                            if (resultCode == true)
                            {
                                Tracer.Print("SetMessageMemoryStatus succeeded, value: "+value.ToString());

                                // Store the state
                                this.SetSettingsValue(KEY_LIMIT_SMS_STORAGE, value);
                                this.isSMSStorageLimited = value;
                                this.NotifyPropertyChanged("IsSMSStorageLimited");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Print("Failed to set SMS storage state");
                        Tracer.Error(e);
                    }
                }
            }
        }
        #endregion

        #region Default bands

        /// <summary>
        /// Default UMTS band mask
        /// </summary>
        public override long UMTSDefaultBandMask
        {
            // Persisted mask that InitDataSourcesAsync overwrites with the locked UMTS bands when
            // defaults are refreshed; the setter makes no modem call and raises no notification.
            get
            {
                return this.GetSettingsValue<long>(KEY_UMTS_DEFAULT_BAND_MASK);
            }
            set
            {
                this.SetSettingsValue(KEY_UMTS_DEFAULT_BAND_MASK, value);
            }
        }

        /// <summary>
        /// Default LTE band mask
        /// </summary>
        public override long LTEDefaultBandMask
        {
            // Persisted mask that InitDataSourcesAsync overwrites with the locked LTE bands under
            // the same rule as the UMTS default.
            get
            {
                return this.GetSettingsValue<long>(KEY_LTE_DEFAULT_BAND_MASK);
            }
            set
            {
                this.SetSettingsValue(KEY_LTE_DEFAULT_BAND_MASK, value);
            }
        }
        #endregion

        #region NVI version info
        /// <summary>
        /// Version stored alongside the default masks; InitDataSourcesAsync compares it with the
        /// version read from the modem to decide whether to refresh them.
        /// </summary>
        public override long NVIStoredVersionInfo
        {
            get
            {
                return this.GetSettingsValue<long>(KEY_NVI_VERSION_INFO);
            }
            set
            {
                this.SetSettingsValue(KEY_NVI_VERSION_INFO, value);
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Initializes data sources - currently gets the available UMTS and LTE bands
        /// </summary>
        public async Task<bool> InitDataSourcesAsync()
        {
            Tracer.Enter("PhoneRuntimeDataSource.InitDataSourcesAsync()");

            // Starts true and is cleared by any failed step, so true is returned only if every
            // read, plus the CMAS fallback write when needed, succeeded.
            bool retValue = true;
            bool status = false;
            uint deRegStatus = 0;
            long versionInfo = 0;

            // Each failed read clears only its own area's flag; the two tuned-band reads, the two
            // locked-band reads and the network-mode read all share BandLockInitStatus.
            BandLockInitStatus = true;
            NviInitStatus = true;
            EnsModeInitStatus = true;
            CmasRmtInitStatus = true;

            try
            {
                // Wait a sec
                await Task.Delay(TimeSpan.FromSeconds(1));

                // Every read below passes subscription 0 regardless of Subscription; if this
                // returns null, the first call throws and the catch ends the method with false.
                NetworkDataServiceClient client = NetworkDataServiceClient.InstanceInit();

                // UMTS TUNED BANDS
                status = await client.GetUmtsBandsTunedAsync(0, out this.umtsTunedBands);
                // The out argument writes straight into the field, so the cached value is whatever
                // the call assigned, also when it reports failure.
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetUmtsBandsTunedAsync succeeded = " + this.umtsTunedBands);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetUmtsBandsTunedAsync failed");
                    BandLockInitStatus = false;
                    retValue = false;
                }

                // LTE TUNED BANDS
                status = await client.GetLteBandsTunedAsync(0, out this.lteTunedBands);
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetLteBandsTunedAsync succeeded = " + this.lteTunedBands);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetLteBandsTunedAsync failed");
                    BandLockInitStatus = false;
                    retValue = false;
                }

                // LTE LOCKED BANDS
                status = await client.GetLteBandsAsync(0, out this.lteLockedBands);
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetLteBandsAsync succeeded = " + this.lteLockedBands);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetLteBandsAsync failed");
                    BandLockInitStatus = false;
                    retValue = false;
                }

                // UMTS LOCKED BANDS
                status = await client.GetUmtsBandsAsync(0, out this.umtsLockedBands);
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetUmtsBandsAsync succeeded = " + this.umtsLockedBands);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetUmtsBandsAsync failed");
                    BandLockInitStatus = false;
                    retValue = false;
                }

                // NETWORK MODE
                status = await client.GetNetworkModeAsync(0, out this.networkMode);
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetNetworkModeAsync succeeded = " + this.networkMode);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetNetworkModeAsync failed");
                    BandLockInitStatus = false;
                    retValue = false;
                }

                // ENS
                status = await client.GetENSModeAsync(0, out this.ensMode);
                // A failed ENS read clears only EnsModeInitStatus; the band flags are unaffected.
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetENSModeAsync succeeded = " + this.ensMode);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetENSModeAsync failed");
                    EnsModeInitStatus = false;
                    retValue = false;
                }

                // CMAS REGISTRATION/DEREGISTRATION STATUS
                status = await client.GetCmasRmtStatusAsync(0, out deRegStatus);
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetCmasRmtStatusAsync succeeded = " + deRegStatus);
                    // Only 1u maps to true; 0 or any other value gives false.
                    if (deRegStatus == 1u)
                        this.cmasRmtStatus = true;
                    else
                        this.cmasRmtStatus = false;
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetCmasRmtStatusAsync failed, assuming that registry entry is missing");

                    // If backgroup agent has not been run yet then registry entry for cmas reg/dereg status
                    // is missing and we fail to read it. We really need to be able to read it because
                    // if we don't then the zonebar does not show correctly network search. Because of this
                    // need to check if it is there and if not, then create it.
                    Tracer.Print("InitDataSourcesAsync() -- Assumming that this is a first start of the app and cmas rmt registry is missing");
                    // Writes 0u, the value that maps to false, so on success the field and the
                    // modem agree and this step counts as succeeded.
                    status = await client.SetCmasRmtStatusAsync(0, 0u);
                    if (status)
                    {
                        Tracer.Print("InitDataSourcesAsync() -- SetCmasRmtStatusAsync succeeded, Registry entry created");
                        this.cmasRmtStatus = false;
                    }
                    else
                    {
                        Tracer.Print("InitDataSourcesAsync() -- SetCmasRmtStatusAsync failed");
                        // Either way the field ends up false; only a failed fallback write marks
                        // CMAS init and the whole method as failed.
                        this.cmasRmtStatus = false;
                        CmasRmtInitStatus = false; 
                        retValue = false;
                    }
                }

                // NVI VERSION INFO
                status = await client.GetNVIVersionInfoAsync(0, out versionInfo);
                // status now holds the NVI read result, and the default-band check below relies on
                // it.
                if (status)
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetNVIVersionInfoAsync succeeded = " + versionInfo);
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- GetNVIVersionInfoAsync failed");
                    NviInitStatus = false;
                    retValue = false;
                }

                // Store the UMTS and LTE bands as default bands if both of them are zero or if the NVI version read differs from the one stored earlier
                if ((this.UMTSDefaultBandMask == 0 && this.LTEDefaultBandMask == 0) || (status && this.NVIStoredVersionInfo != versionInfo))
                {
                    // Example: stored version 5 and read version 6 copy the current locked masks
                    // over the defaults and store 6. If the NVI read failed, only the both-zero
                    // case copies, and versionInfo then holds whatever the failed read left in it.
                    // The copy uses the locked masks read above even if one of those reads failed.
                    this.UMTSDefaultBandMask = this.UMTSLockedBands;
                    this.LTEDefaultBandMask = this.LTELockedBands;
                    this.NVIStoredVersionInfo = versionInfo;

                    Tracer.Print("InitDataSourcesAsync() -- Storing Default bands (UMTS: "+this.UMTSDefaultBandMask.ToString()+", LTE: "+this.LTEDefaultBandMask.ToString()+")");
                }
                else
                {
                    Tracer.Print("InitDataSourcesAsync() -- No need to store default bands - using following default bands (UMTS: "+this.UMTSDefaultBandMask.ToString()+", LTE: "+this.LTEDefaultBandMask.ToString()+")");
                }

            }
            catch (Exception e)
            {
                // The remaining reads and the default-band step are skipped; flags cleared so far
                // stay cleared, the rest keep the true set on entry, and the method returns false.
                Tracer.Print("InitDataSourcesAsync() -- Exception happened");
                Tracer.Error(e);
                retValue = false;
            }

            Tracer.Exit("PhoneRuntimeDataSource.InitDataSourcesAsync()");
            return retValue;
        }

        /// <summary>
        /// Enables or diables monitoring by calling RPC service asynchronously
        /// </summary>
        /// <param name="status">True = enable, False = disable</param>
        /// <returns>True = Modem monitoring(ModemMask) enabled/disabled, False = Failed </returns>
        public async Task<bool> SetModemMask(bool status)
        {
            Tracer.Enter("PhoneRuntimeDataSource.SetModemMask()");
            // Stays true unless the service returns false or an exception is thrown.
            bool retValue = true;
            try
            {
                // Passes subscription 0; a null client throws on the call below and the catch
                // returns false. Within this class it is called only with true, after a fully
                // successful init.
                NetworkDataServiceClient client = NetworkDataServiceClient.InstanceInit();
                // set modemmask
                bool resultStatus = await client.SetModemMaskAsync(0, status);
                if (resultStatus)
                {
                    Tracer.Print("SetModemMask() -- SetModemMaskAsync succeeded = " + status);
                }
                else
                {
                    Tracer.Print("SetModemMask() -- SetModemMaskAsync failed");
                    retValue = false;
                }
            }
            catch (Exception e)
            {
                Tracer.Print("SetModemMask() -- Exception happened");
                Tracer.Error(e);
                retValue = false;
            }
            Tracer.Exit("PhoneRuntimeDataSource.SetModemMask()");
            return retValue;
        }

        /// <summary>
        /// Written only by InitDataSourcesAsync; nothing in this class reads these four flags.
        /// </summary>
        public bool BandLockInitStatus
        {
            get
            {
                return this.bandLockInitStatus;
            }
            set
            {
                this.bandLockInitStatus = value;
            }
        }

        /// <summary>
        /// Cleared only by a failed ENS read.
        /// </summary>
        public bool EnsModeInitStatus
        {
            get
            {
                return this.ensModeInitStatus;
            }
            set
            {
                this.ensModeInitStatus = value;
            }
        }

        /// <summary>
        /// Cleared only when both the CMAS read and the fallback write fail.
        /// </summary>
        public bool CmasRmtInitStatus
        {
            get
            {
                return this.cmasRmtInitStatus;
            }
            set
            {
                this.cmasRmtInitStatus = value;
            }
        }

        /// <summary>
        /// Cleared only by a failed NVI version read; the default-band refresh then happens only
        /// when both stored masks read as zero.
        /// </summary>
        public bool NviInitStatus
        {
            get
            {
                return this.nviInitStatus;
            }
            set
            {
                this.nviInitStatus = value;
            }
        }


        /// <summary>
        /// CancellationTokenSource that can be used to cancel FTD service instance for app start initialization
        /// </summary>
        public CancellationTokenSource FtdServiceInitCancelToken { get; set; }

        /// <summary>
        /// Task that resolves in success or failure depending whether FTD service can be initialized during app start or not.
        /// </summary>
        public static Task FtdServiceInitAppStartTask { get; set; }
    }
}
