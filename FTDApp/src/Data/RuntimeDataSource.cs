/*
 * Abstract base for the app's runtime data. Subclasses implement the band, network mode and alert
 * settings. The class derives GSM and WCDMA band views from the UMTS tuned band mask, wraps the
 * app's local settings store in get and set helpers that swallow errors, and lets subclasses raise
 * PropertyChanged for bound views.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.Storage;
using MMO.FTD;
using Lumia.TracingLib;

namespace FTDApp.Data
{
    public abstract class RuntimeDataSource : INotifyPropertyChanged
    {
        #region Key names of the values stored on App settings
        /// <summary>
        /// Keys passed to GetSettingsValue and SetSettingsValue. The string values are what gets
        /// stored, so changing one makes earlier saved values unreachable under the new key.
        /// </summary>
        public const string KEY_LIMIT_SMS_STORAGE = @"FTD.LimitSmsStorage";
        public const string KEY_UMTS_DEFAULT_BAND_MASK = @"FTD.UMTSDefaultBandMask";
        public const string KEY_LTE_DEFAULT_BAND_MASK = @"FTD.LTESDefaultBandMask";
        public const string KEY_NVI_VERSION_INFO = @"FTD.NVIVersionInfo";
        #endregion

        /// <summary>
        /// These only hold the last value computed by the two getters below, and nothing in this
        /// class reads them otherwise.
        /// </summary>
        private long gsmDefaultBands;
        private long wcdmaDefaultBands;

        public RuntimeDataSource()
        {
        }

        /// <summary>
        /// Keeps bits 0 to 21 of UMTSTunedBands, so a tuned mask of 0x400003 gives 0x3. The value
        /// is recomputed on every read and raises no change notification.
        /// </summary>
        public long GSMDefaultBands { 
            get{

                //get the gsm bands from umtsTunedBands
                gsmDefaultBands = this.UMTSTunedBands & 0x3fffffL;

                return gsmDefaultBands;
            }
        }

        /// <summary>
        /// Keeps bits 22 to 62 of UMTSTunedBands, the complement of GSMDefaultBands except for bit
        /// 63, which neither getter keeps. A tuned mask of 0x400003 gives 0x400000.
        /// </summary>
        public long WCDMADefaultBands
        {
            get
            {
                //get the wcdma bands from umtsTunedBands
                wcdmaDefaultBands = this.UMTSTunedBands & 0x7fffffffffc00000L;
                return wcdmaDefaultBands;
            }
        }
        #region Settings

        public abstract long UMTSLockedBands
        {
            get;
            set;
        }
        public abstract long LTETunedBands
        {
            get;
            set;
        }
        public abstract long UMTSTunedBands
        {
            get;
            set;
        }
        

        public abstract long LTELockedBands
        {
            get;
            set;
        }
        public abstract int NetworkMode
        {
            get;
            set;
        }
        public abstract bool IsSMSStorageLimited
        {
            get;
            set;
        }

        public abstract bool EnsMode
        {
            get;
            set;
        }

        public abstract bool CmasRmtStatus
        {
            get;
            set;
        }
        public abstract long UMTSDefaultBandMask
        {
            get;
            set;
        }

        public abstract long LTEDefaultBandMask
        {
            get;
            set;
        }

        public abstract long NVIStoredVersionInfo
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// Returns default(T) when the key is absent or any exception occurs. That includes an
        /// InvalidCastException when the stored boxed value is not exactly T, such as an int read
        /// as long. Callers therefore cannot tell a missing value from zero, false or null.
        /// </summary>
        public T GetSettingsValue<T>(string key)
        {
            try
            {
                // get the settings container
                var localSettings = ApplicationData.Current.LocalSettings;

                // check if the key we are looking for is availabel
                if (localSettings.Values.ContainsKey(key))
                {
                    // retrieve the value
                    return (T)localSettings.Values[key];
                }
            }
            catch (Exception)
            {
            }
            // return default value
            return default(T);
        }

        /// <summary>
        /// Adds or overwrites the entry. Any exception is swallowed, so a failed write keeps the
        /// previous value and is not reported.
        /// </summary>
        public void SetSettingsValue(string key, object value)
        {
            try
            {
                // get the settings container
                var localSettings = ApplicationData.Current.LocalSettings;

                // check if the key we want to add already exists
                if (localSettings.Values.ContainsKey(key))
                {
                    // change the value
                    localSettings.Values[key] = value;
                }
                else
                {
                    // add the new value
                    localSettings.Values.Add(key, value);
                }
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            // The event is null when no handler is attached, and this check avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    }
