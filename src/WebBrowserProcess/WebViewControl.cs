using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using RemotableWebView;

namespace WebBrowserProcess
{
    /// <summary>
    /// Drives ProcessManager.Instance's WebBrowser and window. Calls arrive on remoting or test
    /// threads and run on the UI thread; replies go to the callback object on a worker thread,
    /// so the UI thread never waits for the host.
    /// </summary>
    public class WebViewControl
    {
        private IRemoteWebViewCallback callback = new DefaultCallbackObject();
        private readonly List<string> urlSchemes = new List<string>();
        private readonly List<string> blockingSchemes = new List<string>();
        private RemoteWebViewInsets insets = new RemoteWebViewInsets();
        private string url;
        private string html;
        private bool loaded;
        private bool autoShow;
        private bool fullScreen;
        private bool transparent;
        private int unityWidth;
        private int unityHeight;

        public WebViewControl()
        {
            Init();
        }

        private static ProcessManager Process { get { return ProcessManager.Instance; } }

        private void OnUIThread(Action action)
        {
            Process.RootWindow.Dispatcher.Invoke(action);
        }

        private void Notify(Action<IRemoteWebViewCallback> reply)
        {
            IRemoteWebViewCallback target = callback;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    reply(target);
                }
                catch (Exception e)
                {
                    Logger.Log("Callback to the host failed: " + e.Message, Logger.LogLevel.ERROR);
                }
            });
        }

        /// <summary>
        /// Connects the page script object and the navigation events; calling it again does not
        /// connect them twice.
        /// </summary>
        public void Init()
        {
            OnUIThread(() =>
            {
                var browser = Process.Browser;
                browser.ObjectForScripting = new BrowserScriptObject(this);
                browser.Navigating -= Browser_Navigating;
                browser.Navigating += Browser_Navigating;
                browser.LoadCompleted -= Browser_LoadCompleted;
                browser.LoadCompleted += Browser_LoadCompleted;
            });
        }

        public void SetCallbackObject(IRemoteWebViewCallback callbackObject)
        {
            callback = callbackObject ?? new DefaultCallbackObject();
        }

        private static string SchemeName(string scheme)
        {
            return scheme.Trim().TrimEnd('/', ':').ToLowerInvariant();
        }

        /// <summary>
        /// Navigation to this scheme is cancelled and its URL handed to the host as a message.
        /// </summary>
        public void AddUrlScheme(string scheme)
        {
            lock (urlSchemes)
                urlSchemes.Add(SchemeName(scheme));
        }

        /// <summary>
        /// Navigation to this scheme is cancelled.
        /// </summary>
        public void AddBlockingScheme(string scheme)
        {
            lock (blockingSchemes)
                blockingSchemes.Add(SchemeName(scheme));
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
                return;
            string scheme = e.Uri.Scheme.ToLowerInvariant();
            lock (urlSchemes)
            {
                if (urlSchemes.Contains(scheme))
                {
                    e.Cancel = true;
                    string message = e.Uri.OriginalString;
                    Notify(cb => cb.ReceivedMessageProxyDelegate(message));
                    return;
                }
            }
            lock (blockingSchemes)
            {
                if (blockingSchemes.Contains(scheme))
                    e.Cancel = true;
            }
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            loaded = true;
            if (transparent)
                ApplyTransparentBackground();
            if (autoShow)
                Show();
            Notify(cb => cb.LoadCompleteProxyDelegate(true, ""));
        }

        public void SetLocalUrl(string url)
        {
            this.url = url;
            html = null;
        }

        public void SetLocalHtml(string html)
        {
            this.html = html;
        }

        /// <summary>
        /// Loads the HTML given last, else the URL; a failure to start reaches the host as a
        /// failed load.
        /// </summary>
        public void Load()
        {
            OnUIThread(() =>
            {
                loaded = false;
                try
                {
                    if (html != null)
                        Process.Browser.NavigateToString(html);
                    else
                        Process.Browser.Navigate(new Uri(url));
                }
                catch (Exception e)
                {
                    Logger.Log("Load failed: " + e.Message, Logger.LogLevel.ERROR);
                    Notify(cb => cb.LoadCompleteProxyDelegate(false, e.Message));
                    Notify(cb => cb.OnError(e.Message));
                }
            });
        }

        public bool Loaded()
        {
            return loaded;
        }

        public void AutoShowWhenLoadComplete(bool autoShow)
        {
            this.autoShow = autoShow;
        }

        public void Show()
        {
            OnUIThread(() =>
            {
                Process.RootWindow.Show();
                ApplyPlacement();
            });
        }

        public void Hide()
        {
            OnUIThread(() => Process.RootWindow.Hide());
        }

        /// <summary>
        /// Runs the script in the page; its result goes to the host when asked for.
        /// </summary>
        public void EvaluatingJavaScript(string javaScript, bool requiresCallback)
        {
            OnUIThread(() =>
            {
                try
                {
                    object result = Process.Browser.InvokeScript("eval", new object[] { javaScript });
                    string text = result == null ? "" : result.ToString();
                    if (requiresCallback)
                        Notify(cb => cb.EvalJavaScriptFinishedProxyDelegate(text));
                }
                catch (Exception e)
                {
                    Logger.Log("Script failed: " + e.Message, Logger.LogLevel.ERROR);
                    Notify(cb => cb.OnError(e.Message));
                }
            });
        }

        /// <summary>
        /// A message from the page's script, handed to the host.
        /// </summary>
        public void OnWebViewMessage(string message)
        {
            Notify(cb => cb.ReceivedMessageProxyDelegate(message));
        }

        public RemoteWebViewInsets GetInsets()
        {
            return insets;
        }

        public void SetInsets(RemoteWebViewInsets insets)
        {
            this.insets = insets ?? new RemoteWebViewInsets();
            OnUIThread(ApplyPlacement);
        }

        /// <summary>
        /// The size of the host's area that insets and full screen are measured in.
        /// </summary>
        public void SetUnityDimensions(int width, int height)
        {
            unityWidth = width;
            unityHeight = height;
            OnUIThread(ApplyPlacement);
        }

        public void SetFullScreenMode(bool fullscreen)
        {
            fullScreen = fullscreen;
            OnUIThread(ApplyPlacement);
        }

        /// <summary>
        /// Places the window in the host's area: all of it in full screen, else inside the insets.
        /// Nothing is placed before the host has given its dimensions.
        /// </summary>
        private void ApplyPlacement()
        {
            if (unityWidth <= 0 || unityHeight <= 0)
                return;
            RemoteWebViewInsets margin = fullScreen ? new RemoteWebViewInsets() : insets;
            int width = Math.Max(0, unityWidth - margin.left - margin.right);
            int height = Math.Max(0, unityHeight - margin.top - margin.bottom);
            if (!Win32APIs.SetWindowPos(Process.GuestHandle, IntPtr.Zero, margin.left, margin.top, width, height,
                                        Win32APIs.SWP.NOZORDER | Win32APIs.SWP.NOACTIVATE))
                Notify(cb => cb.OnError("SetWindowPos failed"));
        }

        /// <summary>
        /// Makes the window and the page background transparent, or gives them back their own.
        /// </summary>
        public void SetTransparentBackground(bool transparent)
        {
            this.transparent = transparent;
            OnUIThread(ApplyTransparentBackground);
        }

        private void ApplyTransparentBackground()
        {
            Process.RootWindow.Background = transparent ? System.Windows.Media.Brushes.Transparent : System.Windows.SystemColors.WindowBrush;
            if (!loaded)
                return;
            try
            {
                Process.Browser.InvokeScript("eval", new object[] { "document.body.style.backgroundColor = '" + (transparent ? "transparent" : "") + "'" });
            }
            catch (Exception e)
            {
                Notify(cb => cb.OnError(e.Message));
            }
        }
    }
}
