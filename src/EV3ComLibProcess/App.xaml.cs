/*
 * Hooks an AppDomain-wide handler at startup that writes any unhandled exception from any thread
 * to the console, noting when the runtime is terminating.
 */
using System;
using System.Windows;

namespace EV3ComLibProcess
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {

            RegisterGlobalExceptionHandling();
            base.OnStartup(e);
        }

        private void RegisterGlobalExceptionHandling()
        {
            // catch exceptions from all threads in the AppDomain
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => CurrentDomainOnUnhandledException(args);
        }

        /// <summary>
        /// Joins the message, the terminating notice when IsTerminating is set, and the exception's
        /// full text.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(UnhandledExceptionEventArgs args)
        {
            Exception exception = args.ExceptionObject as Exception;
            string terminatingMessage = args.IsTerminating ? " The application is terminating." : string.Empty;
            string exceptionMessage = (exception != null ? exception.Message : null) ?? "An unmanaged exception occured.";
            string message = string.Concat(exceptionMessage + terminatingMessage, " ", exception.ToString());
            
            Console.WriteLine(message);
        }

    }
}
