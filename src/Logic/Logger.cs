/*
 * Wraps one NLog logger behind a lazily created singleton. It configures NLog in code to write
 * every level to a size-rotated file under the common application data folder, and ShutdownNLog
 * flushes the asynchronous queue. Each logging method prints a timestamped line to the console,
 * then passes the same origin and message to NLog. The origin is the string itself when a string
 * is passed, otherwise the caller's type name. Exceptions raised by NLog during a call are caught
 * and printed to the console.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Layouts;
using System.Net.Http.Json;
using System;
using NLog.Targets;
using NLog.Config;
using NLog.Targets.Wrappers;

namespace cti_win.Sources.Logic
{
    class Logger
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode creates the instance once, on the first
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<Logger> _instance = new Lazy<Logger>(() => new Logger());
        private readonly NLog.Logger _logger;


        private Logger()
        {
            // GetCurrentClassLogger names the logger after this wrapper class, so every entry has
            // the same logger name and the real origin goes into the message text.
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }




        public static Logger Instance
        {
            get { return _instance.Value; }
        }




        /// <summary>
        /// Builds a file target that archives above 1,000,000 bytes and keeps at most 10 archives.
        /// It is wrapped in an AsyncTargetWrapper so writes happen on a background thread, and
        /// Block makes callers wait instead of dropping entries when the queue is full.
        /// ReconfigExistingLoggers applies the rule to loggers already created, such as the
        /// singleton's. Failures go to the console only.
        /// </summary>
        public static void InitNLog()
        {
            try
            {

                LoggingConfiguration config = new LoggingConfiguration();
                var fileTarget = new FileTarget("logfile")
                {
                    FileName = GetLogFilePath(),
                    ConcurrentWrites = true,
                    KeepFileOpen = true,
                    ArchiveAboveSize = 1000000, // 1 Mo
                    MaxArchiveFiles = 10,
                    AutoFlush = true,
                };


                AsyncTargetWrapper asyncTargetWrapper = new AsyncTargetWrapper(fileTarget);
                // Gives the wrapper the file target's name, so the configuration refers to it as
                // logfile.
                asyncTargetWrapper.Name = fileTarget.Name;
                asyncTargetWrapper.OverflowAction = AsyncTargetWrapperOverflowAction.Block;


                config.AddRule(LogLevel.Trace, LogLevel.Fatal, asyncTargetWrapper);

                LogManager.Configuration = config;
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }







        /// <summary>
        /// Flushes queued entries from the async wrapper and closes the file, so the last messages
        /// are written before exit.
        /// </summary>
        public static void ShutdownNLog()
        {
            LogManager.Shutdown();
        }




        /// <summary>
        /// Full path of the log file; GetLogPath returns its folder with a trailing backslash, so
        /// the two paths must change together.
        /// </summary>
        public static String GetLogFilePath()
        {
            var file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\telrovel\CTI\cti.log";
            return file;
        }



        public static String GetLogPath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\telrovel\CTI\";
            return path;
        }








        public void Info(Object obj, String message)
        {

            // Passing an ApiCommunication instance gives "ApiCommunication=> message", while
            // passing "Setup" gives "Setup=> message".
            String origine = (obj as String) ?? (obj.GetType().Name);

            var str = $"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()} [INFO] {origine}=> {message}";
            Console.WriteLine(str);

            try
            {
                _logger.Info($"{origine}=> {message}");
            }
            catch(Exception e)
            {
                String errMesg = e.Message;
                if(e.InnerException != null)
                {
                    errMesg += "\n";
                    errMesg += e.InnerException.Message;
                }
                Console.WriteLine($"_logger EXCEPTION: {e.Message} {errMesg}");
            }
        }


        public void Debug(Object obj, String message)
        {

            String origine = (obj as String) ?? (obj.GetType().Name);

            var str = $"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()} [DEBUG] {origine}=> {message}";
            Console.WriteLine(str);

            try
            {
                _logger.Debug($"{origine}=> {message}");
            }
            catch (Exception e)
            {
                String errMesg = e.Message;
                if (e.InnerException != null)
                {
                    errMesg += "\n";
                    errMesg += e.InnerException.Message;
                }
                Console.WriteLine($"_logger EXCEPTION: {e.Message} {errMesg}");
            }
        }



        public void Error(Object obj, String message)
        {
            String origine = (obj as String) ?? (obj.GetType().Name);

            var str = $"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()} [ERROR] {origine}=> {message}";
            Console.WriteLine(str);

            try
            {
                _logger.Error($"{origine}=> {message}");
            }
            catch (Exception e)
            {
                String errMesg = e.Message;
                if (e.InnerException != null)
                {
                    errMesg += "\n";
                    errMesg += e.InnerException.Message;
                }
                Console.WriteLine($"_logger EXCEPTION: {e.Message} {errMesg}");
            }

        }


        /// <summary>
        /// Chosen at compile time when the first argument is typed as string; the text is used
        /// directly as the origin.
        /// </summary>
        public void Error(string obj, String message)
        {


            var str = $"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()} [ERROR] {obj}=> {message}";
            Console.WriteLine(str);

            try
            {
                _logger.Error($"{obj}=> {message}");
            }
            catch (Exception e)
            {
                String errMesg = e.Message;
                if (e.InnerException != null)
                {
                    errMesg += "\n";
                    errMesg += e.InnerException.Message;
                }
                Console.WriteLine($"_logger EXCEPTION: {e.Message} {errMesg}");
            }

        }


        /// <summary>
        /// Appends the exception message, plus its inner exception's message one level deep, after
        /// " : ", for example "ApiCommunication=&gt; GetUrl: Exception: : outer\ninner"; the stack
        /// trace is not logged.
        /// </summary>
        public void Error(Object obj, String message, Exception e)
        {
            String errMesg = e.Message;
            if (e.InnerException != null)
            {
                errMesg += "\n";
                errMesg += e.InnerException.Message;
            }

            String origine = (obj as String) ?? (obj.GetType().Name);

            var str = $"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()} [ERROR] {origine}=> {message} : {errMesg}";
            Console.WriteLine(str);

            try
            {
                _logger.Error($"{origine}=> {message} : {errMesg}");

            }
            catch (Exception er)
            {
                String errMesg2 = er.Message;
                if (er.InnerException != null)
                {
                    errMesg2 += "\n";
                    errMesg2 += er.InnerException.Message;
                }
                Console.WriteLine($"_logger EXCEPTION: {er.Message} {errMesg2}");
            }

        }

    }
}
