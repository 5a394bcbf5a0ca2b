using System.Windows;

namespace WebBrowserProcess
{
    /// <summary>
    /// The window holding the web view; borderless until ProcessManager finds no host.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // After load the window has its handle, which ProcessManager reparents into the host.
            ProcessManager.Init(browser, this);
        }
    }
}
