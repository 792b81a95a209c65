/*
 * Logs one uniquely tagged info line, shuts the logger down, then expects that line, prefixed by
 * its source name, in the log file.
 */
using cti_win.Sources.Logic;

namespace cti_win.Tests;

public class LoggerTests
{
    [Fact]
    public void Logger_WritesItsFile()
    {
        string message = $"logger test {Guid.NewGuid()}";

        Logger.InitNLog();
        Logger.Instance.Info(nameof(LoggerTests), message);
        Logger.ShutdownNLog();

        Assert.Contains($"{nameof(LoggerTests)}=> {message}", File.ReadAllText(Logger.GetLogFilePath()));
    }
}
