/*
 * Defines argument objects and matching handler delegates for two browser events. One event
 * carries a window-state flag word and a mask, and the other carries an integer status. Each
 * argument class only copies its constructor values into public fields. A handler receives that
 * object together with the sender object.
 */
namespace AxSHDocVw {
using System.Windows.Forms;
using Microsoft.Win32;

/// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_WindowStateChangedEvent"]/*' />
public class DWebBrowserEvents2_WindowStateChangedEvent {
    /// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_WindowStateChangedEvent.DWebBrowserEvents2_WindowStateChangedEvent"]/*' />
    public uint dwWindowStateFlags;

    /// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_WindowStateChangedEvent.DWebBrowserEvents2_WindowStateChangedEvent1"]/*' />
    public uint dwValidFlagsMask;

    /// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_WindowStateChangedEvent.DWebBrowserEvents2_WindowStateChangedEvent2"]/*' />
    public DWebBrowserEvents2_WindowStateChangedEvent(uint dwWindowStateFlags, uint dwValidFlagsMask) {
        // The flags are stored exactly as given, without being masked by dwValidFlagsMask, so any
        // combining such as flags & mask is left to handlers.
        this.dwWindowStateFlags = dwWindowStateFlags;
        // Both fields are public and writable, so a handler can change them after construction.
        this.dwValidFlagsMask = dwValidFlagsMask;
    }
}

/// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_SetPhishingFilterStatusEvent"]/*' />
public class DWebBrowserEvents2_SetPhishingFilterStatusEvent {
    /// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_SetPhishingFilterStatusEvent.DWebBrowserEvents2_SetPhishingFilterStatusEvent"]/*' />
    public int phishingFilterStatus;

    /// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_SetPhishingFilterStatusEvent.DWebBrowserEvents2_SetPhishingFilterStatusEvent1"]/*' />
    public DWebBrowserEvents2_SetPhishingFilterStatusEvent(int phishingFilterStatus) {
        // The status is kept as a signed int with no range check, so negative values pass through
        // unchanged.
        this.phishingFilterStatus = phishingFilterStatus;
    }
}

/// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_SetPhishingFilterStatusEventHandler"]/*' />
public delegate void DWebBrowserEvents2_SetPhishingFilterStatusEventHandler(object sender, DWebBrowserEvents2_SetPhishingFilterStatusEvent e);

/// <include file='doc\SHDocVw.uex' path='docs/doc[@for="DWebBrowserEvents2_WindowStateChangedEventHandler"]/*' />
public delegate void DWebBrowserEvents2_WindowStateChangedEventHandler(object sender, DWebBrowserEvents2_WindowStateChangedEvent e);
}
