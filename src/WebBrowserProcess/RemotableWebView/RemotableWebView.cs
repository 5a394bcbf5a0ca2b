using System;

namespace RemotableWebView
{
    /// <summary>
    /// The web view as the host drives it, served as "RemoteWebView".
    /// </summary>
    public interface IRemoteWebView
    {
        void Init();
        void SetCallbackObject(IRemoteWebViewCallback callbackObject);

        void SetLocalUrl(string url);
        void SetLocalHtml(string html);
        void Load();
        bool Loaded();

        void Show();
        void Hide();
        void AutoShowWhenLoadComplete(bool autoShow);

        void EvaluatingJavaScript(string javaScript, bool requiresCallback);

        RemoteWebViewInsets GetInsets();
        void SetInsets(RemoteWebViewInsets insets);
        void SetUnityDimensions(int width, int height);
        void SetTransparentBackground(bool transparent);

        void AddUrlScheme(string scheme);
        void AddBlockingScheme(string scheme);
    }

    /// <summary>
    /// Implemented by the host: what the web view reports back.
    /// </summary>
    public interface IRemoteWebViewCallback
    {
        void EvalJavaScriptFinishedProxyDelegate(string result);
        void LoadCompleteProxyDelegate(bool success, string errorMessage);
        void OnError(string errorMessage);
        void ReceivedMessageProxyDelegate(string message);
        bool WebViewShouldCloseProxyDelegate();
    }

    /// <summary>
    /// Distances in pixels from the edges of the host's area to the web view.
    /// </summary>
    [Serializable]
    public class RemoteWebViewInsets
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
