/*
 * Empty view model with only a parameterless constructor; it holds no state and registers no
 * messages.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SYSAFEN.Licensing.Manager.MessengerClasses;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    public class PreferencesVM : ViewModelBase
    {
        #region Constructors
        public PreferencesVM()
        {
        }

        #endregion



    }
}
