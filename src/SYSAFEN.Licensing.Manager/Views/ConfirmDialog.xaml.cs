/*
 * Modal yes/no dialog: construction ensures a WPF Application exists and picks an owner window,
 * the buttons set DialogResult, and on load the window becomes draggable and centres itself over
 * its owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace SYSAFEN.Licensing.Manager.Views
{
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog : System.Windows.Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
            // Creates an Application when none exists, so Application.Current and its window list
            // are usable; OnExplicitShutdown keeps the app running after this dialog closes.
            if (Application.Current == null)
                new Application();

            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            this.Owner = findOwnerWindow();
        }

        public Window findOwnerWindow()
        {
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w.Name == "window")
                {
                    return w;
                }
            }
            return null;
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // For a dialog opened with ShowDialog, setting DialogResult closes it and becomes
            // ShowDialog's return value.
            DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
           
            // Pressing the left mouse button anywhere on the window drags it; DragMove throws for
            // any other button.
            this.MouseDown += (s, args) => { if (args.LeftButton == MouseButtonState.Pressed) this.DragMove(); };

            if (Owner != null)
            {
                try
                {
                    // Centres on the owner: with owner Left 100 and Width 800 and a dialog Width
                    // of 300, Left becomes 100 + 400 - 150 = 350.
                    this.Left = Owner.Left + (Owner.Width / 2) - (this.Width / 2);
                    this.Top = Owner.Top + (Owner.Height / 2) - (this.Height / 2);
                }
                catch (Exception)
                {
                }
                
            }

        }
    }
}
