/*
 * Points the common service locator at SimpleIoc's default container and registers MainVM and
 * ApplicationListVM there. Each property resolves the container's shared instance of its view
 * model. Cleanup unregisters both view models and resets the default messenger, which drops every
 * registration the view models made.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // ViewModels
            SimpleIoc.Default.Register<MainVM>();
            SimpleIoc.Default.Register<ApplicationListVM>();
        }
        public MainVM MainVM
        {
            get { return ServiceLocator.Current.GetInstance<MainVM>(); }
        }
        public ApplicationListVM ApplicationListVM
        {
            get { return ServiceLocator.Current.GetInstance<ApplicationListVM>(); }
        }

        public static void Cleanup()
        {
            // Clear the ViewModels
            SimpleIoc.Default.Unregister<MainVM>();
            SimpleIoc.Default.Unregister<ApplicationListVM>();

            // Reset the Messenger
            GalaSoft.MvvmLight.Messaging.Messenger.Reset();
        }
    }
}
