/*
 * Lists the events the backend sends to the Tauri host, with each member's Description attribute
 * holding the event string. The controllers here emit LoggedIn, LoggedOut and Offline.
 */
using System.ComponentModel;

namespace Renrenex.CloudPrint.Client.Backend.Models {
    public enum TauriIPCEvent {
        [Description("inFlow::ClientBackend::LoggedIn")]
        LoggedIn,
        
        [Description("inFlow::ClientBackend::LoggedOut")]
        LoggedOut,
        
        [Description("inFlow::ClientBackend::Error")]
        Error,
        
        [Description("inFlow::ClientBackend::Offline")]
        Offline,
        
        [Description("inFlow::ClientBackend::CheckForUpdate")]
        CheckForUpdate
    }
}
