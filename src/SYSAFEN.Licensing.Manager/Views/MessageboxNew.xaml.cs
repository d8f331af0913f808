/*
 * Modal message box with yes and no buttons whose backgrounds are image brushes: construction
 * ensures a WPF Application exists and picks an owner window, the buttons set DialogResult, and
 * the mouse enter and leave handlers swap each button between the 'On' and 'Off' footer images.
 * The window is moved by dragging it with the left mouse button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace SYSAFEN.Licensing.Manager.Views
{
    /// <summary>
    /// Interaction logic for MessageboxNew.xaml
    /// </summary>
    public partial class MessageboxNew : Window
    {
        public MessageboxNew()
        {
            InitializeComponent();
            if (Application.Current == null)
                new Application();

            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Owner is the first open window named "window", or null when none matches; an owned
            // window stays above its owner and is minimized and closed with it.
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
            // Closes the dialog when it was shown with ShowDialog, which then returns true; the no
            // button's handler makes it return false instead.
            DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Pressing the left mouse button anywhere on the window drags it, which is the only
            // way to move the dialog; DragMove throws for any other button.
            this.MouseDown += (s, args) => { if (args.LeftButton == MouseButtonState.Pressed) this.DragMove(); };

            // Both buttons start with the same 'Off' brush instance; the hover handlers replace a
            // button's brush rather than editing it, so changing one button never alters the
            // other.
            ImageBrush buttonOffBrush = new ImageBrush();
            buttonOffBrush.ImageSource = new BitmapImage(new Uri("../../Resources/Buttons/Dialog Footer BTN Off.png", UriKind.Relative));

            noBtn.Background = buttonOffBrush;
            yesBtn.Background = buttonOffBrush;

            ImageBrush ibTitleBlue = new ImageBrush();
            ibTitleBlue.ImageSource = new BitmapImage(new Uri("../../Resources/Backgrounds/Dialog Header BG.png", UriKind.Relative));

        }

        private void YesBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            // Each hover builds a fresh brush and BitmapImage from the relative resource path, so
            // the image is loaded again on every enter and leave.
            ImageBrush buttonOnBrush = new ImageBrush();
            buttonOnBrush.ImageSource = new BitmapImage(new Uri("../../Resources/Buttons/Dialog Footer BTN On.png", UriKind.Relative));
            yesBtn.Background = buttonOnBrush;

            e.Handled = true;
        }

        private void YesBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageBrush buttonOffBrush = new ImageBrush();
            buttonOffBrush.ImageSource = new BitmapImage(new Uri("../../Resources/Buttons/Dialog Footer BTN Off.png", UriKind.Relative));
            yesBtn.Background = buttonOffBrush;
            
        }

        private void NoBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            ImageBrush buttonOnBrush = new ImageBrush();
            buttonOnBrush.ImageSource = new BitmapImage(new Uri("../../Resources/Buttons/Dialog Footer BTN On.png", UriKind.Relative));
            noBtn.Background = buttonOnBrush;
        }

        private void NoBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageBrush buttonOffBrush = new ImageBrush();
            buttonOffBrush.ImageSource = new BitmapImage(new Uri("../../Resources/Buttons/Dialog Footer BTN Off.png", UriKind.Relative));
            noBtn.Background = buttonOffBrush;
        }

        private void YesBtn_GotFocus(object sender, RoutedEventArgs e)
        {
        }
    }



}
