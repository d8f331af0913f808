/*
 * Window bound to the PreferencesVM it is given, or to null through the parameterless constructor;
 * once loaded it activates itself and takes keyboard focus.
 */
using System.Windows;

using SYSAFEN.Licensing.Manager.ViewModels;


namespace SYSAFEN.Licensing.Manager.Views
{
    public partial class PreferencesView : Window,IView
    {
        public PreferencesView() : this(null)
        { }
        
        public PreferencesView(PreferencesVM PreferencesVM)
        {
            InitializeComponent();
            this.DataContext = PreferencesVM;
        }

        private void Preferences_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
            this.Focus();
        }

    }
}
