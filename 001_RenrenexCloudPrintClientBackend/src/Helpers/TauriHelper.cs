using System.ComponentModel;
using System.Reflection;
using Renrenex.CloudPrint.Client.Backend.Models;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// Tells the shell about a state change by writing the event's Description as one line on
    /// standard output.
    /// </summary>
    public static class TauriHelper {
        public static void EmitTauriEvent(TauriIPCEvent tauriEvent) {
            var description = typeof(TauriIPCEvent).GetField(tauriEvent.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            Console.Out.WriteLine(description ?? tauriEvent.ToString());
            Console.Out.Flush();
        }
    }
}
