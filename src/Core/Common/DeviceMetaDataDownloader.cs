/*
 * Fetches a per-device JSON metadata document over HTTPS, downloads files on request, and reports
 * the results through events. The constructor fixes the metadata address from the vendor and
 * product IDs. Start creates two web clients and a timer that calls DownloadMetaData 30 seconds
 * later and then every two hours, and Stop disposes all three. The completion handlers turn each
 * WebClient result into one event that carries the data or file path, an error text and an HTTP
 * status. Start, Stop and both download methods lock on this instance, so these calls don't
 * interleave.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;

namespace NorlaLia.Core.Common
{
    delegate void DownloadMetaDataCompleteEventHandler(object sender, byte[] buffer, string errorMessage = "", HttpStatusCode serverResult = HttpStatusCode.GatewayTimeout);
    delegate void DownloadFileProgressEventHandler(object sender, int progressPercentage);
    delegate void DownloadFileCompleteEventHandler(object sender, string fileName, HttpStatusCode serverResult = HttpStatusCode.GatewayTimeout);

    /// <summary>
    /// WebClient that sets a 30-second Timeout on every WebRequest it creates, before the request
    /// is used.
    /// </summary>
    class WebClientWithTimeOut : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 30 * 1000 /* Miliseconds */;
            return w;
        }
    }

    class DeviceMetaDataDownloader
    {
        /// <summary>
        /// Created by Start and disposed by Stop. Its callback runs on a thread-pool thread and
        /// starts a metadata download.
        /// </summary>
        private Timer _metaDatadownloadTimer;
        /// <summary>
        /// Metadata and files use separate clients, so both kinds of download can be in progress at
        /// once; a single WebClient runs only one operation at a time.
        /// </summary>
        private WebClientWithTimeOut _webClientMetaData;
        private WebClientWithTimeOut _webClientFile;

        private UInt16 _vid, _pid;
        private Uri _downloadAddress;
        private string _localDownloadFilePath;

        private void onMetaDownloadTimerCallBack(object stateInfo)
        {
            DownloadMetaData();
        }

        public event DownloadMetaDataCompleteEventHandler DownloadMetaDataCompleteEvent;
        public event DownloadFileProgressEventHandler DownloadFileProgressEvent;
        public event DownloadFileCompleteEventHandler DownloadFileCompleteEvent;

        internal DeviceMetaDataDownloader(UInt16 vid, UInt16 pid)
        {
            _vid = vid;
            _pid = pid;

            // Default address built from the IDs in decimal. For example, vid 1234 and pid 5678
            // give the file name 1234_5678.json.
            _downloadAddress = new Uri("https://package-cdn.example/" + _vid + "_" + _pid + ".json");

            try
            {
                // Opens the 64-bit registry view so the key is found even from a 32-bit process,
                // and a nonzero UseTestServer value switches to the test address. Any exception,
                // including a non-integer value failing the int cast, keeps the address already
                // set.
                RegistryKey systemKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (systemKey != null)
                {
                    RegistryKey softwareKey = systemKey.OpenSubKey(@"SOFTWARE\Cyberel\Cyberel CC Components for SOLRATRA");
                    if (softwareKey != null)
                    {
                        if (((int)softwareKey.GetValue("UseTestServer", 0)) > 0)
                        { 
                            _downloadAddress = new Uri("https://package-store.example/test-package/" + _vid + "_" + _pid + ".json");
                        }
                        softwareKey.Close();
                    }
                    systemKey.Close();
                }
            }
            catch (Exception)
            {
            }

            // This environment variable overrides both the registry setting and the default
            // address. Its value is used as a prefix with the file name appended directly, so it
            // must end with a separator such as a slash.
            string updateServer = Environment.GetEnvironmentVariable("NORLALIA_UPDATE_SERVER");
            if (!string.IsNullOrEmpty(updateServer))
            {
                _downloadAddress = new Uri(updateServer + _vid + "_" + _pid + ".json");
            }
        }
        
        internal void Start()
        {
            lock(this)
            {
                if (_webClientMetaData == null)
                {
                    _webClientMetaData = new WebClientWithTimeOut();
                    _webClientMetaData.DownloadDataCompleted += this.onDownloadDataCompleted;
                }

                if (_webClientFile == null)
                {                    
                    _webClientFile = new WebClientWithTimeOut();
                    _webClientFile.DownloadProgressChanged += onDownloadProgressChanged;
                    _webClientFile.DownloadFileCompleted += onDownloadFileCompleted;
                }

                if (_metaDatadownloadTimer == null)
                {
                    // The first download runs 30 seconds after Start, then one runs every two
                    // hours until Stop.
                    _metaDatadownloadTimer = new Timer(onMetaDownloadTimerCallBack, null, TimeSpan.FromSeconds(30.0) /* due 30 sec after start */, TimeSpan.FromHours(2.0) /* period every 2 hours */);
                }
            }
        }

        internal void Stop()
        {
            lock(this)
            {
                if (_metaDatadownloadTimer != null)
                {
                    _metaDatadownloadTimer.Dispose();
                    _metaDatadownloadTimer = null;
                }

                if (_webClientMetaData != null)
                {
                    _webClientMetaData.Dispose();
                    _webClientMetaData = null;
                }

                if (_webClientFile != null)
                {
                    _webClientFile.Dispose();
                    _webClientFile = null;
                }
            }
        }

        /// <summary>
        /// Only starts the asynchronous download: true means the download was started, and the
        /// outcome arrives later through onDownloadDataCompleted. Before Start or after Stop the
        /// client is null, so the call throws inside the try and returns false. A call while the
        /// client is still busy also throws and returns false.
        /// </summary>
        internal Boolean DownloadMetaData()
        {
             lock(this)
            {
                try
                {
                    _webClientMetaData.DownloadDataTaskAsync(_downloadAddress);
                    return true;
                }
                catch(Exception)
                {
                }
                return false;
            }           
        }

        internal Boolean DownloadFile(string fileDownloadAddress)
        {
            lock(this)
            {
                try
                {
                    // Saves to the temp folder under the last segment of the address. For example,
                    // an address ending in /fw.bin is saved as fw.bin in the temp folder. The path
                    // is kept in a field for the completion event.
                    _localDownloadFilePath = Path.GetTempPath() + Path.GetFileName(fileDownloadAddress);
                    _webClientFile.DownloadFileTaskAsync(fileDownloadAddress, _localDownloadFilePath);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// A successful download reports the bytes with OK, and an HTTP error response reports its
        /// status code. Any other error reports BadRequest, and a cancellation without an error
        /// raises no event.
        /// </summary>
        private void onDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                DownloadMetaDataCompleteEvent?.Invoke(this, e.Result, "", HttpStatusCode.OK);
                return;
            }

            if (e.Error != null)
            {
                WebException webEx = e.Error as WebException;
                if (webEx != null && webEx.Response != null)
                {
                    HttpWebResponse httpResponse = webEx.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        DownloadMetaDataCompleteEvent?.Invoke(this, null, e.Error.Message, httpResponse.StatusCode);
                        return;
                    }
                }
                DownloadMetaDataCompleteEvent?.Invoke(this, null, e.Error.Message, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Reads _localDownloadFilePath only at completion, so it reports the path set by the
        /// latest DownloadFile call. Failures pass a null file name and follow the same status
        /// rules as metadata downloads.
        /// </summary>
        private void onDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                DownloadFileCompleteEvent?.Invoke(this, _localDownloadFilePath, HttpStatusCode.OK);
                return;
            }

            if (e.Error != null)
            {
                WebException webEx = e.Error as WebException;
                if (webEx != null && webEx.Response != null)
                {
                    HttpWebResponse httpResponse = webEx.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        DownloadFileCompleteEvent?.Invoke(this, null, httpResponse.StatusCode);
                        return;
                    }
                }
                DownloadFileCompleteEvent?.Invoke(this, null, HttpStatusCode.BadRequest);
            }
        }

        private void onDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadFileProgressEvent?.Invoke(this, e.ProgressPercentage);
        }
    }
}
