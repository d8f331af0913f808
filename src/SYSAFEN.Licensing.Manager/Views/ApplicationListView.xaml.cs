/*
 * Code-behind that only loads the control's XAML-defined layout when constructed.
 */
using System.Windows.Controls;

namespace SYSAFEN.Licensing.Manager.Views
{
    public partial class ApplicationListView : ContentControl
    {
        public ApplicationListView()
        {
            this.InitializeComponent();
        }
    }
}
