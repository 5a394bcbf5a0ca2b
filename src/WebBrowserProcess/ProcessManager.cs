/*
 * Hosts a browser control inside a WPF window that runs in one of two modes, chosen by the
 * interprocess handle. In hosted mode the window becomes a zero-size child of a host window, and a
 * remoting singleton is registered so another process can drive a WebViewControl through
 * IRemoteWebView. In standalone mode the window gets a border and a fixed-size browser, and a
 * background thread runs a scripted test load. BrowserScriptObject lets page script call back into
 * the control. WebViewControlInterface passes each remote call through ManagedCall, which logs
 * entry and exit and rethrows any failure. ProcessManager.Init must run before the singleton
 * Instance is used.
 */
using InterprocessUtils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.Remoting;
using RemotableWebView;
using System.Threading;
using System.Runtime.InteropServices;

namespace WebBrowserProcess
{
    /// <summary>
    /// Being COM-visible lets a script host invoke the public methods on this object; each call is
    /// handed to the WebViewControl supplied at construction.
    /// </summary>
    [ComVisible(true)]
    public class BrowserScriptObject
    {
        WebViewControl Control;
        public BrowserScriptObject(WebViewControl control)
        {
            Control = control;

        }

        /// <summary>
        /// Only messages that begin with "UnityMessage:" are forwarded, with the prefix removed;
        /// for example "UnityMessage:unlock" forwards "unlock". Any other message is silently
        /// dropped.
        /// </summary>
        public void notify(string message)
        {
            if (message.StartsWith("UnityMessage:"))
            {
                Control.OnWebViewMessage(message.Substring("UnityMessage:".Length));

            }
        }

        public void setFullScreen(bool fullscreen)
        {
            Control.SetFullScreenMode(fullscreen);
        }
    }
    /// <summary>
    /// Process-wide singleton that holds the window handles and the interprocess handle, created
    /// once through Init.
    /// </summary>
    public class ProcessManager
    {
        /// <summary>
        /// Control used by the test loaders; it is assigned only on the standalone path or by
        /// LoadTest.
        /// </summary>
        WebViewControl wc;
        public Window RootWindow { get; private set; }
        public System.IntPtr GuestHandle { get; private set; }
        /// <summary>
        /// Stays zero in standalone mode, so the SetWindowPos calls below then pass a zero
        /// insert-after handle.
        /// </summary>
        public System.IntPtr HostHandle { get; private set; }
        public static ProcessManager Instance { get; private set; }

        public ClientInterprocessHandle ipcHandle { get; private set; }

        /// <summary>
        /// Only the first call creates and initializes the instance; later calls return at once and
        /// ignore their browser and window arguments.
        /// </summary>
        public static void Init(WebBrowser browser, Window window)
        {
            if (Instance != null)
                return;

            Instance = new ProcessManager();
            Instance.LocalInit(browser, window);
        }

        private ProcessManager()
        {
        }

        /// <summary>
        /// WindowInteropHelper.Handle is zero until the window's HWND exists, so the window must
        /// already have a source for GuestHandle to be usable by the Win32 calls below.
        /// </summary>
        private void LocalInit(WebBrowser browser, Window window)
        {
            Browser = browser;
            RootWindow = window;

            GuestHandle = new WindowInteropHelper(window).Handle;
            HostHandle = new IntPtr(0);
            ipcHandle = new ClientInterprocessHandle("WebView", false);
            // The order matters here: parent and shrink the guest window, register the
            // "RemoteWebView" service, and only then tell the host that advertising is done, so
            // the service is in place before any client looks for it. Singleton mode makes all
            // remote clients share one WebViewControlInterface.
            if (!ipcHandle.IsStandaloneExecution)
            {
                HostHandle = ipcHandle.HostWindowHandle;
                Win32APIs.SetWin32ParentingAndStyle(HostHandle, GuestHandle);
                Win32APIs.SetWindowZeroSize(GuestHandle);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(WebViewControlInterface), "RemoteWebView", WellKnownObjectMode.Singleton);
                ipcHandle.NotifyAllAdvertisingIsDone();
            }
            else
            {
                // Standalone mode gives the window a border, sizes the browser to 800 by 600,
                // creates a local control and starts the library test.
                RootWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                Browser.Width = 800;
                Browser.Height = 600;
                wc = new WebViewControl();
                LoadTest(wc);

            }
        }

        public WebBrowser Browser { get; private set; }

        /// <summary>
        /// A null argument keeps the current control. DoLoadTestLibrary runs on a new thread, so
        /// this method returns before loading finishes; the other two test loaders are not started
        /// from here.
        /// </summary>
        public void LoadTest(WebViewControl w)
        {
            if (w != null)
                wc = w;
            Thread thread = new Thread(DoLoadTestLibrary);
            thread.Start();
        }
        /// <summary>
        /// Moves the guest window to 100,100 at 800 by 680 without changing z-order, shows and
        /// loads the local index page, then drives the page through script: language, project path,
        /// documentation route, unlock, a fixed project document, lock status and a project fetch.
        /// </summary>
        public void DoLoadTestSTD()
        {
            Win32APIs.SetWindowPos(GuestHandle, HostHandle,
                100, 100, 800, 680,
                Win32APIs.SWP.ASYNCWINDOWPOS | Win32APIs.SWP.NOZORDER);
            Thread.Sleep(1000);

            wc.Show();
            string url = "file:///C:/Program Files (x86)/WeDo 2.0/WeDo 2.0_Data/StreamingAssets/C/";
            Thread.Sleep(1000);
            wc.SetLocalUrl(url + "index.html#/");
            wc.Load();
            // Only these fixed sleeps order the steps; nothing here waits for a load-complete
            // signal before script runs.
            Thread.Sleep(2000);
            wc.EvaluatingJavaScript("unityEmitMessage('LanguageChange', 'ENUS')", false);
            // The url is placed inside a single-quoted script string literal, so it must not
            // contain a quote.
            wc.EvaluatingJavaScript("window.setProjectPath('"+url+"')", false);
            wc.EvaluatingJavaScript("window.goto('index.html#/documentation')", false);
            Thread.Sleep(100);
            wc.EvaluatingJavaScript("window.unityEmitMessage('unlock')", false);
            wc.EvaluatingJavaScript("window.loadProject({\"sections\":[{\"type\":\"\",\"position\":0,\"pages\":[{\"GUID\":\"e29f9d32-acbd-4e3a-1426-75dd38c4f531\",\"template_id\":4,\"elements\":{\"1\":{\"id\":\"3d93c86e-200a-4675-75e3-b355d67996b6\",\"type\":\"TEXT\",\"html\":\"<p><font color=\\\"#ff0000\\\">asdfhadsgbaidfbgjkadfgsdf</font></p><p><font color=\\\"#ff0000\\\">gsdf</font></p><p><font color=\\\"#ff0000\\\">g</font></p><p align=\\\"center\\\"><font color=\\\"#ff0000\\\">sdfgs</font></p><p align=\\\"center\\\"><font color=\\\"#ff0000\\\">dfgasdfasdf</font></p><p align=\\\"center\\\"><font color=\\\"#008000\\\">s</font></p><p align=\\\"center\\\"><font color=\\\"#008000\\\">df</font></p><p>g</p><p>sdf</p><p>gd</p>\"},\"2\":{\"id\":\"23573180-6c77-4089-78f7-9c92b8ba36ee\",\"type\":\"TEXT\",\"html\":\"<br>\"},\"3\":{\"id\":\"73567e61-f2ed-4bd1-6287-985e14dfff09\",\"type\":\"TEXT\",\"html\":\"dsfgsdfg\"}}},{\"GUID\":\"cb81dfb4-f07e-461f-d37d-8cc7af73f7be\",\"template_id\":0,\"elements\":{\"1\":{\"id\":\"12c31db6-7997-4310-5aca-c1dfac24b9c3\",\"type\":\"TEXT\",\"html\":\"<br>\"}}},{\"GUID\":\"0a1abe86-05da-4f03-7dee-a58dd25ddcbe\",\"template_id\":0,\"elements\":{\"1\":{\"id\":\"1d2f9ad6-772c-4010-c2cf-e0bb578c247f\",\"type\":\"TEXT\",\"html\":\"<br>\"}}},{\"GUID\":\"9ef7c16a-62d0-405f-5700-4a05b704c853\",\"template_id\":0,\"elements\":{\"1\":{\"id\":\"f521ec89-ace4-44f1-869e-50d52379a657\",\"type\":\"TEXT\",\"html\":\"asdfg\"}}},{\"GUID\":\"ff1eedcd-8d54-4429-a07f-e1b6831ea6a2\",\"template_id\":0,\"elements\":{\"1\":{\"id\":\"a46f07c4-1ac6-4cdb-584c-eb92c7af7e16\",\"type\":\"TEXT\",\"html\":\"<font size=\\\"3\\\">asdfdfsdf</font>\"}}}],\"pageLimit\":10}],\"currentPageIndex\":0})", false);
            wc.EvaluatingJavaScript("window.setLockedStatus(false)",false);
            wc.EvaluatingJavaScript("window.setSDTPath('file:///C:/Users/sampleuser/Documents/WeDo/Projects/42b185fb-615f-4db3-81af-c49a0c12b338/')",false);
            wc.EvaluatingJavaScript("window.getProject('42b185fb-615f-4db3-81af-c49a0c12b338')",false);
        }

        /// <summary>
        /// Same positioning and load sequence as the other test loaders, but against the
        /// developerindex page on a network server and with no script calls afterwards.
        /// </summary>
        public void DoLoadTestMiniWebServer()
        {
            Win32APIs.SetWindowPos(GuestHandle, HostHandle,
                100, 100, 800, 680,
                Win32APIs.SWP.ASYNCWINDOWPOS | Win32APIs.SWP.NOZORDER);
            Thread.Sleep(1000);

            wc.Show();
            string url = "http://172.20.141.15:8000/";
            Thread.Sleep(1000);
            wc.SetLocalUrl(url + "developerindex.html#/");
            wc.Load();
            Thread.Sleep(2000);
        }
        /// <summary>
        /// Same opening steps as DoLoadTestSTD, but it goes to the library route and then shows an
        /// alert.
        /// </summary>
        public void DoLoadTestLibrary()
        {
            Win32APIs.SetWindowPos(GuestHandle, HostHandle,
                100, 100, 800, 680,
                Win32APIs.SWP.ASYNCWINDOWPOS | Win32APIs.SWP.NOZORDER);
            Thread.Sleep(1000);

            wc.Show();
            string url = "file:///C:/Program Files (x86)/WeDo 2.0/WeDo 2.0_Data/StreamingAssets/C/";
            Thread.Sleep(1000);
            wc.SetLocalUrl(url + "index.html#/");
            wc.Load();
            Thread.Sleep(2000);
            wc.EvaluatingJavaScript("unityEmitMessage('LanguageChange', 'ENUS')", false);
            wc.EvaluatingJavaScript("window.setProjectPath('" + url + "')", false);
            wc.EvaluatingJavaScript("window.goto('index.html#/library')", false);
            Thread.Sleep(200);
            // document.documentMode reports the document mode under which the page renders.
            wc.EvaluatingJavaScript("alert(document.documentMode);", false);
        }

    }
    /// <summary>
    /// Minimal IRemoteWebViewCallback that writes every event to the log and takes no other action.
    /// </summary>
    public class DefaultCallbackObject : IRemoteWebViewCallback
    {
        public void EvalJavaScriptFinishedProxyDelegate(string result)
        {
            Logger.Log("eval result: " + result);
        }

        public void LoadCompleteProxyDelegate(bool success, string errorMessage)
        {
            Logger.Log("OnLoadComplete(" + success + ") " + errorMessage);
        }

        public void OnError(string errorMessage)
        {
            Logger.Log("WEB VIEW ERROR: " + errorMessage);
        }

        public void ReceivedMessageProxyDelegate(string message)
        {
            Logger.Log("Web view message: " + message);
        }

        /// <summary>
        /// Always returns false, so this callback never agrees to close the view.
        /// </summary>
        public bool WebViewShouldCloseProxyDelegate()
        {
            return false;
        }
    }
    /// <summary>
    /// Remoting-exposed adapter: each instance creates and owns its own WebViewControl. The
    /// explicit interface implementations can only be reached through an IRemoteWebView reference.
    /// </summary>
    public class WebViewControlInterface : MarshalByRefCustom, IRemoteWebView
    {
        private WebViewControl wbControl;

        public WebViewControlInterface()
        {
            wbControl = new WebViewControl();
        }
        /// <summary>
        /// Logs a DEBUG line before and after the action. When it throws, the message and stack
        /// trace are logged and the exception is rethrown, so the remote caller still sees the
        /// failure and the END line is not written.
        /// </summary>
        private void ManagedCall(Action action, string methodName)
        {
            try
            {
                Logger.Log("IPC CALL -> " + methodName, Logger.LogLevel.DEBUG);
                action();
                Logger.Log("IPC END <- " + methodName, Logger.LogLevel.DEBUG);
            }
            catch (Exception e)
            {
                Logger.Log("Failed to IPC invoke with: " + e.Message);
                Logger.Log(e.StackTrace, Logger.LogLevel.WARN);
                throw e;
            }
        }
        /// <summary>
        /// Generic form of the wrapper above, for calls that return a value; the value passes back
        /// unchanged.
        /// </summary>
        private T ManagedCall<T>(Func<T> func, string methodName)
        {
            try
            {
                Logger.Log("IPC CALL -> " + methodName, Logger.LogLevel.DEBUG);
                var result = func();
                Logger.Log("IPC END <- " + methodName, Logger.LogLevel.DEBUG);
                return result;
            }
            catch (Exception e)
            {
                Logger.Log("Failed to IPC invoke with: " + e.Message);
                Logger.Log(e.StackTrace, Logger.LogLevel.WARN);
                throw e;
            }
        }
        void IRemoteWebView.AddUrlScheme(string scheme)
        {
            ManagedCall(() => wbControl.AddUrlScheme(scheme), "AddUrlScheme");
        }

        void IRemoteWebView.AddBlockingScheme(string scheme)
        {
            ManagedCall(() => wbControl.AddBlockingScheme(scheme), "AddBlockingScheme");
        }

        void IRemoteWebView.AutoShowWhenLoadComplete(bool autoShow)
        {
            ManagedCall(() => wbControl.AutoShowWhenLoadComplete(autoShow), "AutoShowWhenLoadComplete");
        }

        void IRemoteWebView.EvaluatingJavaScript(string javaScript, bool requiresCallback)
        {
            ManagedCall(() => wbControl.EvaluatingJavaScript(javaScript, requiresCallback), "EvaluatingJavaScript");
        }

        RemoteWebViewInsets IRemoteWebView.GetInsets()
        {
            return this.ManagedCall(() => wbControl.GetInsets(), "GetInsets");
        }

        void IRemoteWebView.Hide()
        {
            ManagedCall(() => wbControl.Hide(), "Hide");
        }

        void IRemoteWebView.Init()
        {
            ManagedCall(() => wbControl.Init(), "Init");
        }

        void IRemoteWebView.Load()
        {
            ManagedCall(() => wbControl.Load(), "Load");
        }

        bool IRemoteWebView.Loaded()
        {
            return this.ManagedCall(() => wbControl.Loaded(), "Loaded");
        }

        /// <summary>
        /// The callback object comes from the remote side, and the control later reports results
        /// and events through it.
        /// </summary>
        void IRemoteWebView.SetCallbackObject(IRemoteWebViewCallback callbackObject)
        {
            ManagedCall(() => wbControl.SetCallbackObject(callbackObject), "SetCallbackObject");
        }

        void IRemoteWebView.SetInsets(RemoteWebViewInsets insets)
        {
            wbControl.SetInsets(insets);
        }

        void IRemoteWebView.SetLocalUrl(string url)
        {
            // The url is included in the logged name, so each log line shows which address was
            // set.
            ManagedCall(() => wbControl.SetLocalUrl(url), "SetLocalUrl " + url);
        }
        void IRemoteWebView.SetLocalHtml(string html)
        {
            ManagedCall(() => wbControl.SetLocalHtml(html), "SetLocalUrl");
        }

        void IRemoteWebView.SetTransparentBackground(bool transparent)
        {
            ManagedCall(() => wbControl.SetTransparentBackground(transparent), "SetTransparentBackground");
        }

        void IRemoteWebView.SetUnityDimensions(int width, int height)
        {
            ManagedCall(() => wbControl.SetUnityDimensions(width, height), "SetUnityDimensions");
        }

        void IRemoteWebView.Show()
        {
            ManagedCall(() => wbControl.Show(), "Show");
        }
    }
}
