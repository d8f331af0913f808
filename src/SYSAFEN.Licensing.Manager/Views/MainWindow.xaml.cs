using System;
using System.Windows;
using SYSAFEN.Licensing.Manager.ViewModels;

namespace SYSAFEN.Licensing.Manager.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Tells the view model that the window has rendered (refreshes the list, checks for updates).
            var vm = DataContext as MainVM;
            if (vm != null && vm.PostRenderInitCommand.CanExecute(null))
            {
                vm.PostRenderInitCommand.Execute(null);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The dialogs switch the application to explicit shutdown, so closing the main window ends it.
            Application.Current.Shutdown();
        }
    }
}
