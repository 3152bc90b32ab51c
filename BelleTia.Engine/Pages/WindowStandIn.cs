namespace BelleTia.Engine.Pages;

/// Page script that stands in for window.chrome.webview where the host
/// lacks it: posted messages are collected in its 'posted' list.
public static class WindowStandIn
{
    /// <summary>
    /// Each message is stored as a JSON round-trip copy, so later changes to the sent object never
    /// show in posted.
    /// </summary>
    public const string Script =
        """
        if (!window.chrome?.webview) {
          const standIn = new EventTarget();
          standIn.posted = [];
          standIn.postMessage = message => { standIn.posted.push(JSON.parse(JSON.stringify(message))); };
          window.chrome = window.chrome || {};
          window.chrome.webview = standIn;
        }
        """;
}
