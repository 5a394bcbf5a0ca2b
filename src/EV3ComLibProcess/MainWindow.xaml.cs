/*
 * Provides the process's startup window, which stays collapsed. It turns on verbose logging, ends
 * the process on any exception the dispatcher leaves unhandled, and once loaded passes itself to
 * ProcessManager.Init.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EV3;
using EV3.WinDesktop.ComLib;

namespace EV3ComLibProcess
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string tag = "MainWindow";
        private const int ctx = (int)LoggerContext.App;

        public MainWindow()
        {
            System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            Logger.DefaultLogger.LogLevel = EV3.LoggerLevel.LoggerLevelVerbose;

            InitializeComponent();
        }

        /// <summary>
        /// Exits with code 1 after logging. The empty catch keeps a failing log call from stopping
        /// the exit, and the exit sits in finally so it runs either way.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs ueea)
        {
            try
            {
                Exception ex = ueea.Exception;
                Logger.F(ctx, tag, "[Application.Current.DispatcherUnhandledException] Will terminate process because of:\n " + ex.ToString());
            }
            catch
            {
            }
            finally
            {
                System.Environment.Exit(1);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Collapsing the window here keeps it out of view.
            this.Visibility = Visibility.Collapsed;
            base.OnSourceInitialized(e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ProcessManager.RootWindow is what EV3CommLib.Init hands to the USB discoverer.
            ProcessManager.Init(this);
        }
    }
}
