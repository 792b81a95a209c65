/*
 * Queries an update server over HTTP for a client URL, the latest available version, and the hash
 * and file name of a build. It then downloads that build into the temp folder while reporting
 * progress. Each query method reads an entry point from settings and builds a URL from it plus the
 * app version, OS and CPU. Any HTTP or parsing failure becomes a result object with Result false
 * instead of an exception. DownloadUpdate hands the transfer to HttpClientDownloadWithProgress,
 * relays its ProgressChanged callbacks through DownloadProgressChanged, and keeps it in a field so
 * CancelDownloadUpdate can stop it.
 */
using Newtonsoft.Json;
using System.Net.Http.Json;
using System;
using System.Threading.Tasks;
using NLog;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using cti_win.Sources.Utils;
using System.IO;
using cti_win.Sources.Datas;
using System.Web;

namespace cti_win.Sources.Logic
{
    /// <summary>
    /// Signature of DownloadProgressChanged: the sending ApiCommunication, the Content-Length (0
    /// when the server sent none), the bytes written so far, and the percentage rounded to two
    /// decimals.
    /// </summary>
    internal delegate void DownloadProgressEventHandler(ApiCommunication communication, long totalFileSize, long totalBytesDownloaded, double progressPercentage);


    class ApiCommunication
    {

        /// <summary>
        /// One client shared by every instance and every request here, including the download,
        /// which receives it as the StartDownload argument.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Holds the downloader of the most recent DownloadUpdate call so CancelDownloadUpdate can
        /// reach it; each call replaces it, and after the using block ends it still points at the
        /// disposed object.
        /// </summary>
        private HttpClientDownloadWithProgress? _httpClientDownloadWithProgress = null;

        /// <summary>
        /// Asks the server for a URL tied to this client and returns it with Result true. On an
        /// empty body or any exception it returns an empty Url with Result false. A non-empty
        /// newClientOrigin replaces the ClientOrigin setting for this one request only.
        /// </summary>
        public async Task<GetUrlResult> GetUrl(String? newClientOrigin)
        {
            Logger.Instance.Debug(this, $"GetUrl...");

            String entryPoint = MyUtils.ReadSettingAsString("GetUrlEntryPoint");
            string os = RuntimeInformation.OSDescription;
            String cpu = MyUtils.getCPU();
            String osVersion = RuntimeInformation.RuntimeIdentifier;
            String appsVersion = MyUtils.GetAppVersion();
            String clientOrigin = MyUtils.ReadSettingAsString("ClientOrigin");
            if(!String.IsNullOrEmpty(newClientOrigin))
            {
                clientOrigin = newClientOrigin;
            }
            Logger.Instance.Debug(this, $"GetUrl: ARGS entryPoint: {entryPoint} / OS: {os} / CPU: {cpu} / VersionOS: {osVersion} / appsVersion: {appsVersion} / clientOrigin: {clientOrigin}");
            


            GetUrlResult result = new GetUrlResult();

            try
            {

                // Each query value is URL-encoded because strings such as OSDescription contain
                // spaces and other reserved characters; the entry point is inserted as read from
                // settings.
                String strUrl = $"{entryPoint}/URL.php?apps_version={HttpUtility.UrlEncode(appsVersion)}&os={HttpUtility.UrlEncode(os)}&cpu={HttpUtility.UrlEncode(cpu)}&os_version={HttpUtility.UrlEncode(osVersion)}&client_orig={HttpUtility.UrlEncode(clientOrigin)}";

                Logger.Instance.Debug(this, $"GetUrl: url: {strUrl}");

                using (HttpResponseMessage response = await _httpClient.GetAsync(strUrl))
                {

                    // A non-2xx status throws HttpRequestException here, so that case reaches the
                    // catch below and yields the failure result.
                    response.EnsureSuccessStatusCode();

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        if(String.IsNullOrEmpty(content))
                        {
                            Logger.Instance.Error(this, $"GetUrl: FAIL: Empty response");
                            result.Url = "";
                            result.Result = false;
                        }
                        else
                        {
                            Logger.Instance.Debug(this, $"GetUrl: SUCCESS: {content}");
                            // Strips any run of trailing CR and LF characters, so a body "abc\r\n"
                            // becomes "abc"; leading line breaks and trailing spaces are kept.
                            content = content.TrimEnd(new char[] { '\r', '\n' }); // trim the ending \n
                            result.Url = content;
                            result.Result = true;
                        }
                    }
                    else
                    {
                        Logger.Instance.Error(this, $"GetUrl: FAIL: CODE {response.StatusCode}");
                        result.Url = "";
                        result.Result = false;
                    }
                }

            }
            catch (HttpRequestException e)
            {
                Logger.Instance.Error(this, "GetUrl: HttpRequestException:", e);
                result.Url = "";
                result.Result = false;
                return result;

            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "GetUrl: Exception:", e);
                result.Url = "";
                result.Result = false;
                return result;
            }

            return result;

        }



        /// <summary>
        /// Asks the server for the current version string. It sends the same device parameters as
        /// GetUrl except the client origin, with the query keys OS and CPU in upper case. On
        /// success Version holds the trimmed body; otherwise Version is empty and Result false.
        /// </summary>
        public async Task<CheckUpdateResult> CheckUpdate()
        {
            Logger.Instance.Debug(this, $"CheckUpdate...");


            // The same CheckUpdateEntryPoint setting is read by GetUpdateHash and DownloadUpdate,
            // so all three calls address one server tree.
            String entryPoint = MyUtils.ReadSettingAsString("CheckUpdateEntryPoint");
            string os = RuntimeInformation.OSDescription;
            String cpu = MyUtils.getCPU();
            String osVersion = RuntimeInformation.RuntimeIdentifier;
            String appsVersion = MyUtils.GetAppVersion();
            Logger.Instance.Debug(this, $"CheckUpdate: ARGS entryPoint: {entryPoint} / OS: {os} / CPU: {cpu} / VersionOS: {osVersion} / appsVersion: {appsVersion}");
            






            CheckUpdateResult result = new CheckUpdateResult();

            try
            {

                String strUrl = $"{entryPoint}/windows/VERSIONS.php?apps_version={HttpUtility.UrlEncode(appsVersion)}&OS={HttpUtility.UrlEncode(os)}&CPU={HttpUtility.UrlEncode(cpu)}&os_version={HttpUtility.UrlEncode(osVersion)}";

                Logger.Instance.Debug(this, $"CheckUpdate: url: {strUrl}");
            
                using (HttpResponseMessage response = await _httpClient.GetAsync(strUrl))
                {
                    
                    response.EnsureSuccessStatusCode();


                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        if (String.IsNullOrEmpty(content))
                        {
                            Logger.Instance.Error(this, $"CheckUpdate: FAIL Empty response");
                            result.Version = "";
                            result.Result = false;
                        }
                        else
                        {
                            Logger.Instance.Debug(this, $"CheckUpdate: SUCCESS {content}");
                            // Removing trailing CR/LF makes a body such as "2.1.0\r\n" come back
                            // as "2.1.0".
                            content = content.TrimEnd(new char[] { '\r', '\n' }); // trim the ending \n
                            result.Version = content;
                            result.Result = true;
                        }
                    }
                    else
                    {
                        Logger.Instance.Error(this, $"CheckUpdate: FAIL CODE {response.StatusCode}");
                        result.Version = "";
                        result.Result = false;
                    }

                }

            }
            catch (HttpRequestException e)
            {
                Logger.Instance.Error(this, $"CheckUpdate: HttpRequestException", e);
                result.Version = "";
                result.Result = false;
                return result;

            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"CheckUpdate: Exception", e);
                result.Version = "";
                result.Result = false;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Fetches the INFO file for the given version and this CPU and reads it as hash:fileName,
        /// the pair DownloadUpdate needs. The version and CPU are placed in the path without URL
        /// encoding.
        /// </summary>
        public async Task<UpdateHashResult> GetUpdateHash(String version)
        {

            Logger.Instance.Debug(this, $"GetUpdateHash...");
            


            String entryPoint = MyUtils.ReadSettingAsString("CheckUpdateEntryPoint");
            String cpu = MyUtils.getCPU();
            Logger.Instance.Debug(this, $"GetUpdateHash: ARGS entryPoint: {entryPoint} / version: {version} / CPU: {cpu}");
            

            UpdateHashResult result = new UpdateHashResult();

            try
            {
                String strUrl = $"{entryPoint}/windows/{version}/{cpu}/INFO";
                Logger.Instance.Debug(this, $"GetUpdateHash: url {strUrl}");
                
                
                using (HttpResponseMessage response = await _httpClient.GetAsync(strUrl))
                {
                    response.EnsureSuccessStatusCode();


                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();

                        if (String.IsNullOrEmpty(content))
                        {
                            Logger.Instance.Error(this, $"GetUpdateHash: FAIL Empty response");
                            result.FileName = "";
                            result.FileHash = "";
                            result.Result = false;
                        }
                        else
                        {
                            Logger.Instance.Debug(this, $"GetUpdateHash: SUCCESS {content}");
                            content = content.TrimEnd(new char[] { '\r', '\n' }); // trim the ending \n
                            // Splits on every colon: "H:setup.exe" gives hash "H" and name
                            // "setup.exe". With more colons only the first two parts are used.
                            // With no colon, infos[1] throws IndexOutOfRangeException, which the
                            // general catch turns into a failure result.
                            String[] infos = content.Split(":");
                            result.FileHash = infos[0];
                            result.FileName = infos[1];
                            result.Result = true;
                        }
                    }
                    else
                    {
                        Logger.Instance.Error(this, $"GetUpdateHash: FAIL CODE {response.StatusCode}");
                        result.FileName = "";
                        result.FileHash = "";
                        result.Result = false;
                    }

                }

            }
            catch (HttpRequestException e)
            {
                Logger.Instance.Error(this, $"GetUpdateHash: HttpRequestException", e);
                result.FileName = "";
                result.FileHash = "";
                result.Result = false;
                return result;

            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"GetUpdateHash: Exception", e);
                result.FileName = "";
                result.FileHash = "";
                result.Result = false;
                return result;
            }

            return result;
        }


        /// <summary>
        /// Downloads {entryPoint}/windows/{version}/{cpu}/{fileName} into the temp folder under the
        /// same file name. On success it returns the full path with Result true; otherwise it
        /// returns an empty path with Result false. Progress is raised through
        /// DownloadProgressChanged while the await is pending.
        /// </summary>
        public async Task<DownloadUpdateResult> DownloadUpdate(String version, String fileName)
        {
            


            Logger.Instance.Debug(this, $"DownloadUpdate...");
            String entryPoint = MyUtils.ReadSettingAsString("CheckUpdateEntryPoint");
            String cpu = MyUtils.getCPU();
            Logger.Instance.Debug(this, $"DownloadUpdate: ARGS entryPoint: {entryPoint} / version: {version} / CPU: {cpu} / fileName: {fileName}");



            DownloadUpdateResult result = new DownloadUpdateResult();

            try
            {

                // Path.GetTempPath returns a path that ends in a directory separator, so plain
                // concatenation with the file name yields a full file path.
                String destinationFile = Path.GetTempPath() + fileName;
                Logger.Instance.Debug(this, $"DownloadUpdate: destinationFile: {destinationFile}");


                // Removes a copy left by an earlier run; if the file is locked, File.Delete throws
                // and the general catch returns a failure before any network request.
                if (File.Exists(destinationFile))
                {
                    Logger.Instance.Debug(this, $"DownloadUpdate: File exists, deleting it");
                    File.Delete(destinationFile);
                }


                String mySrc = $"{entryPoint}/windows/{version}/{cpu}/{fileName}";
                Logger.Instance.Debug(this, $"DownloadUpdate: url: {mySrc}");



                // A fresh downloader per call, so its byte counters and stall count start at zero;
                // the using block disposes its stream and timer whether or not the download
                // succeeds.
                using (_httpClientDownloadWithProgress = new HttpClientDownloadWithProgress(mySrc, destinationFile))
                {
                    // Echoes each report to the console and re-raises it through
                    // DownloadProgressChanged with this instance as sender.
                    _httpClientDownloadWithProgress.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                    {
                        Console.WriteLine($"{progressPercentage}% ({totalBytesDownloaded}/{totalFileSize})");
                        OnDownloadProgressChanged(totalFileSize, totalBytesDownloaded, progressPercentage);
                    };


                    _httpClientDownloadWithProgress.DownloadTimeout += _httpClientDownloadWithProgress_DownloadTimeout;

                    Logger.Instance.Debug(this, $"DownloadUpdate...");
                    // StartDownload catches its own exceptions and returns false, so a failed
                    // transfer normally arrives here as downloaded == false rather than as an
                    // exception.
                    bool downloaded = await _httpClientDownloadWithProgress.StartDownload(_httpClient);
                    if(downloaded)
                    {
                        result.FilePath = destinationFile;
                        result.Result = true;
                    }
                    else
                    {
                        result.FilePath = "";
                        result.Result = false;
                    }
                }

            }
            catch (WebException er)
            {
                Logger.Instance.Error(this, "DownloadUpdate: WebException", er);
                result.FilePath = "";
                result.Result = false;
                return result;


            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "DownloadUpdate: Exception", e);
                result.FilePath = "";
                result.Result = false;
                return result;
            }


            return result;
        }

        private void _httpClientDownloadWithProgress_DownloadTimeout(object? sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Closes the content stream the running download reads from, then disposes the downloader;
        /// before any download the field is null and both calls are skipped.
        /// </summary>
        public void CancelDownloadUpdate()
        {
            _httpClientDownloadWithProgress?.Cancel();
            _httpClientDownloadWithProgress?.Dispose();
        }



        public event DownloadProgressEventHandler DownloadProgressChanged;



        /// <summary>
        /// Raises DownloadProgressChanged with this instance as sender; the null-conditional call
        /// skips it when nothing is subscribed.
        /// </summary>
        protected virtual void OnDownloadProgressChanged(long totalFileSize, long totalBytesDownloaded, double progressPercentage)
        {
            DownloadProgressChanged?.Invoke(this, totalFileSize, totalBytesDownloaded, progressPercentage);
        }

    }





    /// <summary>
    /// Streams one URL into one file in 8192-byte chunks, reporting progress every 100 chunks and
    /// at the end, and watching for stalls with a one-second timer. Use one instance per download,
    /// because the byte counters are fields that are never reset.
    /// </summary>
    public class HttpClientDownloadWithProgress : IDisposable
    {

        private readonly string _downloadUrl;

        private readonly string _destinationFilePath;

        /// <summary>
        /// The response body stream is kept in a field so Cancel, Dispose and the timer callback
        /// can close it while ProcessContentStream is reading it.
        /// </summary>
        private Stream? _contentStream;


        public delegate void ProgressChangedHandler(long totalFileSize, long totalBytesDownloaded, double progressPercentage);

        public event ProgressChangedHandler ProgressChanged;


        /// <summary>
        /// Created in ProcessContentStream; it ticks every second until a stall is detected or
        /// Dispose stops it.
        /// </summary>
        private System.Timers.Timer? timer;


        public event EventHandler DownloadTimeout;


        public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        /// <summary>
        /// Requests the URL, writes the body to the destination file and returns true. Any
        /// exception, including the one EnsureSuccessStatusCode throws for a non-success status, is
        /// logged and turned into false.
        /// </summary>
        public async Task<bool> StartDownload(HttpClient httpClient)
        {
            try
            {
                // The client's timeout covers the headers only: the content is read after GetAsync
                // returns, and a stalled download is stopped by the timer instead.
                using (HttpResponseMessage response = await httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {

                    response.EnsureSuccessStatusCode();

                    if (response.IsSuccessStatusCode)
                    {
                        await DownloadFileFromHttpResponseMessage(response);
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }


            }
            catch(Exception e)
            {
                Logger.Instance.Error(this, $"StartDownload: Exception", e);
            }

            return false;
            
        }



        /// <summary>
        /// Takes the total size from Content-Length, using 0 when the header is absent. It opens
        /// the body stream into _contentStream and passes both to ProcessContentStream. Exceptions
        /// are logged and rethrown to StartDownload.
        /// </summary>
        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response)
        {
            try
            {


                var totalBytes = response.Content.Headers.ContentLength;

                totalDownloadSize = totalBytes.HasValue ? totalBytes.Value : 0;
                _contentStream = await response.Content.ReadAsStreamAsync();

                // The using disposes the stream when the copy ends or fails; Cancel, Dispose and
                // Timer_Elapsed may close it earlier through the same field.
                using (_contentStream)
                {
                    await ProcessContentStream(totalDownloadSize, _contentStream);
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error(this, $"DownloadFileFromHttpResponseMessage: Exception", e);
                throw;
            }

            Logger.Instance.Info(this, $"DownloadFileFromHttpResponseMessage: FINISHED");
            

        }


        /// <summary>
        /// Content-Length of the current download, 0 when unknown.
        /// </summary>
        private long totalDownloadSize;
        /// <summary>
        /// Bytes written so far; the read loop updates it and Timer_Elapsed compares it from a
        /// timer thread.
        /// </summary>
        private long totalBytesRead;
        /// <summary>
        /// Value of totalBytesRead at the last tick that saw progress.
        /// </summary>
        private long lastTotalBytesRead;
        /// <summary>
        /// Consecutive one-second ticks without new bytes; reaching 120 triggers the timeout.
        /// </summary>
        private int _countForTimeout = 0;


        /// <summary>
        /// Copies the stream into the destination file until a read returns 0. FileMode.Create
        /// truncates any existing file, and FileShare.None keeps other handles out during the copy.
        /// The final constructor argument requests asynchronous file I/O.
        /// </summary>
        private async Task ProcessContentStream(long totalDownloadSize, Stream contentStream)
        {
            try
            {
                long readCount = 0;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                

                // With a 1000 ms interval and AutoReset true, Timer_Elapsed runs on a thread-pool
                // thread about once a second for the whole copy.
                timer = new System.Timers.Timer(1000);
                timer.Elapsed += Timer_Elapsed;
                timer.AutoReset = true;

                timer.Start();
                
                using (FileStream fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {


                    try
                    {
                        do
                        {
                            var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                            // A zero-byte read marks the end of the body; the final report here
                            // means listeners see the finished total even when fewer than 100
                            // chunks were read.
                            if (bytesRead == 0)
                            {
                                Logger.Instance.Debug(this, $"ProcessContentStream: bytesRead == 0");
                                isMoreToRead = false;
                                TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                                
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);

                                totalBytesRead += bytesRead;
                                readCount++;

                                // Reports every 100 reads. With full 8192-byte reads that is every
                                // 819,200 bytes, so a 10,485,760-byte file gives 12 intermediate
                                // reports plus the final one.
                                if (readCount % 100 == 0)
                                {
                                    TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                                }
                            }
                        }
                        while (isMoreToRead);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(this, $"ProcessContentStream (1): Exception", e);
                        throw;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"ProcessContentStream (2): Exception", e);
                throw;
            }

            Logger.Instance.Info(this, $"ProcessContentStream: FINISHED");
            

        }

        /// <summary>
        /// Each tick in which totalBytesRead has not changed adds one to _countForTimeout; any
        /// change resets the count to 0 and records the new total. At 1000 ms per tick, 120
        /// unchanged ticks means about two minutes without data. Then the content stream is closed,
        /// DownloadTimeout is raised and the timer stops.
        /// </summary>
        private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            Logger.Instance.Info(this, $"Timer_Elapsed");

            if (lastTotalBytesRead == totalBytesRead)
            {
                _countForTimeout++;

            }
            else
            {
                _countForTimeout = 0;
                lastTotalBytesRead = totalBytesRead;
            }

            if (_countForTimeout >= 120)
            {
                Logger.Instance.Error(this, $"Download timed out !");

                _contentStream?.Close();

                DownloadTimeout?.Invoke(this, EventArgs.Empty);

                timer.Stop();

            }

        }


        /// <summary>
        /// Returns early when no handler is attached; otherwise it computes the percentage and
        /// calls ProgressChanged. With an unknown size of 0 the percentage stays 0, avoiding a
        /// division by zero. Example: 409,600 of 1,638,400 bytes gives 409600 / 1638400 * 100 =
        /// 25.00.
        /// </summary>
        private void TriggerProgressChanged(long totalDownloadSize, long totalBytesRead)
        {
            if (ProgressChanged == null)
            {
                return;
            }
            
            double? progressPercentage = 0;
            if (totalDownloadSize != 0)
            {
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize * 100, 2);
            }

            ProgressChanged(totalDownloadSize, totalBytesRead, progressPercentage.GetValueOrDefault());

        }



        /// <summary>
        /// Closes the content stream to interrupt the transfer; an error while closing is logged
        /// and not passed to the caller.
        /// </summary>
        public void Cancel()
        {
            try 
            {
                _contentStream?.Close();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"HttpClientDownloadWithProgress: Cancel", e);
            }
        }


        /// <summary>
        /// Disposes the content stream, then stops and disposes the timer; any exception is logged
        /// rather than thrown, so it can follow Cancel or run at the end of a using block.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _contentStream?.Dispose();

                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"HttpClientDownloadWithProgress: Dispose", e);
            }
        }






    }



}
