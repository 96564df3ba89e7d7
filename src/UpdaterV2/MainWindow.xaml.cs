/*
 * Runs an updater window whose constructor starts a background thread that downloads an update
 * archive, trying three addresses in turn and writing it to a zip file in the working directory.
 * Download progress goes to the progress bar through TryInvoke, because the worker thread must not
 * touch the UI directly. After a complete download it removes temp files, kills running downloader
 * processes, deletes the files the archive will replace, extracts it, deletes the archive and
 * launches the installed executable. Failures and unhandled exceptions go to sendError, which
 * appends details to a log file and uploads it once per run.
 */
namespace Updater {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Ionic.Zip;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        public delegate void EmptyDelegate();
        public delegate void ProgressChangedDelegate(double p);
        /// <summary>
        /// Set on the first call to sendError, so only the first exception in a run is logged and
        /// uploaded, and later ones are dropped.
        /// </summary>
        private bool errorSent = false;

        /// <summary>
        /// A relative path, so the archive is read and written in the process's current working
        /// directory.
        /// </summary>
        string zipfile = "Updater.zip";
        public MainWindow() {
            // The dispatcher event only covers the UI thread, so the app-domain handler is what
            // reports exceptions from the background update thread.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            InitializeComponent();
            // The blocking download runs off the UI thread so the window stays responsive.
            System.Threading.Thread t = new Thread(Update);
            t.Start();
        }

        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            sendError(e.Exception);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject need not be an Exception, and anything else is ignored.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
                sendError(ex);
        }

        private void sendError(Exception e) {
            if (errorSent == false) {
                errorSent = true;
                // The log sits under the roaming application data folder, and the directory is
                // created first so the appends cannot fail on a missing folder.
                string errorTextFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt";
                Directory.CreateDirectory(Path.GetDirectoryName(errorTextFile));
                File.AppendAllText(errorTextFile, "\n----------------------------------------------------------------\n");
                File.AppendAllText(errorTextFile, " @Message: " + e.Message + "\n");
                File.AppendAllText(errorTextFile, " @StackTrace: " + e.StackTrace + "\n");
                File.AppendAllText(errorTextFile, " @Data: " + e.Data.ToString() + "\n");
                if (e.InnerException != null) {
                    File.AppendAllText(errorTextFile, " @Inner Message: " + e.InnerException.Message + "\n");
                    File.AppendAllText(errorTextFile, " @Inner StackTrace: " + e.InnerException.StackTrace + "\n");
                    File.AppendAllText(errorTextFile, " @Inner Data: " + e.InnerException.Data.ToString() + "\n");
                }

                // The log is deleted only after a successful upload, so entries that fail to send
                // stay in the file and go with the next report. Only WebException is swallowed
                // here.
                try {
                    WebClient wc = new WebClient();
                    wc.Headers.Add("Content-Type", "binary/octet-stream");
                    wc.UploadFile("http://reports.vendor-services.example/UpdaterCrash.php?version=3", "POST", errorTextFile);

                    File.Delete(errorTextFile);
                } catch (WebException) { }
            }
        }

        private void Update() {
            try {
                bool success = DownloadZip();
                if (success) {
                    //Installs the selected product as setup
                    DirectoryInfo dir = new DirectoryInfo(Directory.GetCurrentDirectory());
                    // deleting tmp files
                    foreach (FileInfo file in dir.GetFiles("*.tmp")) {
                        file.Delete();
                    }

                    // Running downloader processes are killed first so their files can be deleted
                    // and overwritten. InvalidOperationException is ignored for a process that has
                    // already exited.
                    Process[] procs = Process.GetProcessesByName("TalmeZoDownloader");
                    foreach (Process p in procs) {
                        try {
                            p.Kill();
                            p.WaitForExit();
                        }catch (InvalidOperationException) { }
                    }

                    ZipFile zip = new ZipFile(zipfile);

                    // When the downloader executable is not already installed, the archive's
                    // executable and config entries are renamed before extraction, and the launch
                    // check further down then starts whichever name exists.
                    if (File.Exists("TalmeZoDownloader.exe") == false) {
                        // ensure files are written as new ones
                        for (int i = 0; i < zip.Count; i++) {
                            ZipEntry e = zip[i];
                            if (e.FileName == "TalmeZoDownloader.exe")
                                e.FileName = "YouTubeTalmeZo.exe";
                            else if (e.FileName == "TalmeZoDownloader.exe.config")
                                e.FileName = "YouTubeTalmeZo.exe.config";
                        }
                    }

                    // ensure old files are deleted (in case previous installation failes)
                    foreach (ZipEntry entry in zip.Entries) {
                        // Entry names are relative, so they resolve against the working directory,
                        // which is also the extraction target. File.Delete does not throw for a
                        // missing file.
                        File.Delete(entry.FileName);
                    }

                    // write new files
                    zip.ExtractAll(Directory.GetCurrentDirectory(), ExtractExistingFileAction.OverwriteSilently);
                    // Releases the archive before it is deleted on the next line.
                    zip.Dispose();
                    File.Delete(zipfile);

                    if (File.Exists("TalmeZoDownloader.exe")) {
                        Process.Start("TalmeZoDownloader.exe");
                    } else {
                        Process.Start("YouTubeTalmeZo.exe");
                    }
                    //Downloaded ZIP file is removed
                }
                // Also reached when every download failed without throwing, in which case the app
                // exits without a message.
                this.TryInvoke(new EmptyDelegate(ExitApplication));
            } catch (Exception ex) {
                sendError(ex);
                this.TryInvoke(new EmptyDelegate(ShowFailureMessage));
            }
        }

        /// <summary>
        /// Each address is tried only if the one before returned false or threw. The last call is
        /// not wrapped, so its exception reaches Update's catch, which reports it and shows the
        /// failure message.
        /// </summary>
        private bool DownloadZip() {
            bool success;
            try {
                success = DownloadZipWithLink("http://proxy.vendor-services.example/UpdateV2.zip");
            } catch {
                success = false;
            }
            if(success == false) {
                try {
                    success = DownloadZipWithLink("http://proxy.product-site.example/UpdateV2.zip");
                } catch {
                    success = false;
                }
            }
            if (success == false) {
                success = DownloadZipWithLink("http://203.0.113.10/UpdateV2.zip");
            }
            return success;
        }

        private bool DownloadZipWithLink(string link) {
            HttpWebRequest request;
            try {
                request = (HttpWebRequest)HttpWebRequest.Create(link);
            } catch { return false; }
            // This 5-second limit applies to stream reads. The connect and response wait use the
            // request's own Timeout.
            request.ReadWriteTimeout = 5000;

            // Throws WebException on connection failure or an error status, which goes up to
            // DownloadZip.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            Stream myStream = response.GetResponseStream();
            // ContentLength is -1 when the server sends no length. It is held as a double so the
            // percentage below is computed in floating point.
            double fileSize = response.ContentLength;
            long downloadTotal = 0;
            long bytessize = 51200; // 50 KB

            byte[] buffer = new byte[bytessize];
            int bytesRead;
            FileStream fileStream;
            try {
                // FileMode.Create truncates any partial archive left by an earlier address.
                fileStream = new FileStream(zipfile, FileMode.Create);
            } catch {
                response.Close();
                return false;
            }

            try {
                while ((bytesRead = myStream.Read(buffer, 0, (int)bytessize)) > 0) {
                    fileStream.Write(buffer, 0, bytesRead);
                    downloadTotal += bytesRead;
                    // A progress update is queued for every chunk. For example, 102400 of 409600
                    // bytes gives 25.
                    this.TryInvoke(new ProgressChangedDelegate(UpdateProgress), (100.0 * downloadTotal / fileSize));
                }
            } catch (WebException) {
                // The finally block still closes the response and file. Other exceptions
                // propagate.
                return false;
            } finally {
                response.Close();
                fileStream.Close();
            }
            // True when the length was unknown or fully received. For example, 300000 of 409600
            // bytes returns false, so the next address is tried.
            return fileSize < 0 || downloadTotal == fileSize;
        }

        /// <summary>
        ///     Invokes a method within this control using <see>Dispatcher</see>
        /// </summary>
        /// <param name="method">Method to invoke</param>
        /// <param name="args">Arguments to pass on.</param>
        public object TryInvoke(Delegate method, params object[] args) {
            try {
                // BeginInvoke queues the call and returns at once without waiting for it to run.
                // Callers ignore the returned operation.
                return Dispatcher.BeginInvoke(method, args);
            } catch(InvalidOperationException) {
                return null;
            }
        }

        void UpdateProgress(double p) {
            progressBar1.Value = p;
        }

        private void ExitApplication() {
            System.Windows.Application.Current.Shutdown();
        }

        private void ShowFailureMessage() {

            // The window is hidden so only the modal message shows, and shutdown follows once it
            // is dismissed.
            this.Hide();
            MessageBox.Show("Unknown error occured while updating TalmeZo Downloader. Please download our latest version from: www.product-site.example", "Unknown error");
            System.Windows.Application.Current.Shutdown();
        }
    }
}
