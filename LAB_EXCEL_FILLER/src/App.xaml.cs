using System.Windows;

namespace LAB_EXCEL_FILLER
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // command-line arguments, read by MainWindow: workbook and optional SQL server
        public static string[] Args = new string[0];

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Args = e.Args;
        }
    }
}
