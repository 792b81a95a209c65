// Stand-in for the Windows Script Host Object Model (IWshRuntimeLibrary), used on Linux only. No
// COM object can be activated here, so nothing implements these: MyUtils logs the failure and goes on.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
