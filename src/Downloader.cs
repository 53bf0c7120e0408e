/*
 * Downloads one file from Url to Target through a WebClient and then hands out an Extractor for
 * it. StartDownloadAsync reports through the client's events: progress callbacks are throttled and
 * turned into byte deltas for a progress bar, and the completion callback records success before
 * it hides the bar and passes the event on. StartDownloadSynced blocks until the download ends,
 * marks itself finished and returns the Extractor directly. The Extractor property builds its
 * value lazily, and only after a successful download. GetExtractor builds an uncached one for a
 * given folder.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.ComponentModel;

namespace InstallWizard
{
    public class Downloader
    {
        #region vars
        /// <summary>
        /// Cache for the Extractor property. It is filled by the property getter or by
        /// StartDownloadSynced and stays null until a download has finished.
        /// </summary>
        private Extractor _extractor;
        private readonly WebClient _client;

        /// <summary>
        /// Stays null when the constructor gets a blank location, and then Extractor falls back to
        /// its own default folder.
        /// </summary>
        private string _extractLocation;
        /// <summary>
        /// Forwards one progress callback in every ten: callbacks 10, 20, 30 and so on pass, and
        /// the other nine in each group are dropped.
        /// </summary>
        private int updateIntervall = 10;
        /// <summary>
        /// Counts every progress callback, including the ones that are dropped.
        /// </summary>
        private int curUpdate = 0;
        /// <summary>
        /// Bytes received at the last forwarded update. The progress bar is sent the growth since
        /// then, not the running total.
        /// </summary>
        private int curBytes = 0;
        #endregion vars

        #region props
        public string Url { get; set; }
        public string Target { get; set; }
        public Extractor Extractor
        {
            get
            {
                // Before a successful download this returns null. After a failed build _extractor
                // stays null, so the next read tries again.
                if (_extractor == null && DownloadFinished)
                {
                    try
                    {
                        // Assigning through the private setter caches the result for later reads.
                        Extractor = !string.IsNullOrWhiteSpace(_extractLocation) ? new Extractor(Target, _extractLocation) : new Extractor(Target);
                    }
                    catch (Exception ex)
                    {
                        Global.WriteErrorLog(ex);
                        return null;
                    }
                }

                return _extractor;
            }
            private set
            {
                _extractor = value;
            }
        }
        public bool DownloadFinished { get; private set; }
        #endregion props

        #region events
        public event EventHandler.AdjustProgressBarValueEventHandler OnAdjustProgressBarValue;
        public event EventHandler.HideProgressBarEventHandler OnHideProgressBar;
        public event DownloadProgressChangedEventHandler OnDownloadProgressChanged;
        public event AsyncCompletedEventHandler OnDownloadCompleted;
        #endregion events

        #region constructor
        /// <summary>
        /// The argument checks throw inside the try, so a blank url or target is logged, not thrown
        /// to the caller, and the WebClient is then not created.
        /// </summary>
        public Downloader(string url, string target, string extractLocation = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    throw new ArgumentNullException(url);
                if (string.IsNullOrWhiteSpace(target))
                    throw new ArgumentNullException(target);

                Url = url;
                Target = target;

                if (!string.IsNullOrWhiteSpace(extractLocation))
                    _extractLocation = extractLocation;

                //create webclient
                _client = new WebClient();
                // The handlers are attached once per instance, so every download through this
                // client goes to the same counters.
                _client.DownloadProgressChanged += DownloadProgressChanged;
                _client.DownloadFileCompleted += DownloadFileCompleted;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }
        #endregion constructor

        #region methods
        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Set before the handlers run, so subscribers can already read Extractor from
                // inside OnDownloadCompleted. A failed or cancelled download does not count as
                // finished, so no Extractor is built from a missing or partial file.
                DownloadFinished = e.Error == null && !e.Cancelled;

                //hide progressbar
                OnHideProgressBar?.Invoke(null);

                // Passes the client's sender and arguments on unchanged, so subscribers can read
                // e.Error and e.Cancelled themselves.
                OnDownloadCompleted?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                curUpdate++;
                if (curUpdate % updateIntervall != 0)
                    return;

                // The long counters are turned into int by formatting each one and parsing it as a
                // double.
                var receivedBytes = (int)double.Parse(e.BytesReceived.ToString());
                var totalBytes = (int)double.Parse(e.TotalBytesToReceive.ToString());

                //progressbar
                OnAdjustProgressBarValue?.Invoke(null, receivedBytes - curBytes, null, totalBytes);

                OnDownloadProgressChanged?.Invoke(sender, e);

                // Runs after the handlers, so if a handler throws, this step is skipped and the
                // next delta spans both intervals.
                curBytes = receivedBytes;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }
        }

        /// <summary>
        /// Starts the file download
        /// </summary>
        /// <returns></returns>
        public async Task StartDownloadAsync()
        {
            try
            {
                Global.WriteDebugLog("DownloadFileAsync: " + Url);
                // Download errors are logged and passed on, so the returned task fails with them.
                await _client.DownloadFileTaskAsync(new Uri(Url), Target);
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                throw;
            }
        }

        /// <summary>
        /// Starts the file download synced
        /// </summary>
        /// <returns></returns>
        public Extractor StartDownloadSynced()
        {
            try
            {
                // Blocks until the file is written or an exception is thrown. DownloadFinished is
                // set only after it returns.
                _client.DownloadFile(new Uri(Url), Target);
                // The synchronous download raises no completion event, so it marks itself finished
                // here; without an extract location the lazy property then builds the Extractor.
                DownloadFinished = true;
                // With an extract location, every call builds a new Extractor and caches it over
                // the old one. Without one, the property getter builds it or returns the cached
                // one.
                return !string.IsNullOrWhiteSpace(_extractLocation) ? Extractor = new Extractor(Target, _extractLocation) : Extractor;
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                // Also reached when the Extractor constructor throws, and in that case
                // DownloadFinished is already true.
                return null;
            }
        }

        /// <summary>
        /// Builds a new Extractor each call without caching it. A null targetPath lets the
        /// Extractor use its default folder.
        /// </summary>
        public Extractor GetExtractor(string targetPath)
        {
            if (!DownloadFinished)
                return null;

            try
            {
                return new Extractor(Target, targetPath);
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
                return null;
            }
        }
        #endregion methods
    }
}
