// Stand-in for the product's cti_link program, which is not in these sources. The caller-ID
// software runs it, through the Documents\CTI\cti_link.lnk shortcut, with the caller's number and
// name (0612345678 "DUPONT Jean"); it starts the app through its execution alias cti-win.exe with
// the same arguments, each quoted again, and exits. A running app receives them as a second launch.
using System.Diagnostics;
using System.Linq;

namespace cti_link
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string arguments = string.Join(" ", args.Select(argument => "\"" + argument + "\""));
            Process.Start("cti-win.exe", arguments);
        }
    }
}
