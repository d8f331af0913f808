/*
 * Holds one license and tells listeners of each change: every public setter goes through
 * SetProperty, which stores the value and then raises PropertyChanged with the setter's property
 * name. The event is raised on every assignment, even when the new value equals the old one.
 * IsTrial has no setter of its own, so a change of LicenseType announces only "LicenseType".
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// A license of one application, as the license server issues it and the service stores it.
    /// Every property change is announced through <see cref="PropertyChanged"/>.
    /// </summary>
    public class License : INotifyPropertyChanged
    {
        private Guid id;
        private LicenseStatus status;
        private LicenseType.Types licenseType;
        private string prettyLicenseType;
        private DateTime expirationDate;
        private Guid applicationId;
        private string applicationName;
        private string machineId;
        private string machineName;
        private DateTime issuedOn;
        private string owner;
        /// <summary>
        /// Starts as an empty collection, so Features is not null unless a caller assigns null.
        /// </summary>
        private ObservableCollection<LicenseFeature> features = new ObservableCollection<LicenseFeature>();

        /// <summary>
        /// Writes the field directly, so construction raises no PropertyChanged event; the other
        /// fields keep their defaults until set.
        /// </summary>
        public License(LicenseStatus status)
        {
            this.status = status;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Id { get { return id; } set { SetProperty(ref id, value); } }
        public LicenseStatus Status { get { return status; } set { SetProperty(ref status, value); } }
        public LicenseType.Types LicenseType { get { return licenseType; } set { SetProperty(ref licenseType, value); } }
        public string PrettyLicenseType { get { return prettyLicenseType; } set { SetProperty(ref prettyLicenseType, value); } }
        public DateTime ExpirationDate { get { return expirationDate; } set { SetProperty(ref expirationDate, value); } }
        public Guid ApplicationId { get { return applicationId; } set { SetProperty(ref applicationId, value); } }
        public string ApplicationName { get { return applicationName; } set { SetProperty(ref applicationName, value); } }
        public string MachineId { get { return machineId; } set { SetProperty(ref machineId, value); } }
        public string MachineName { get { return machineName; } set { SetProperty(ref machineName, value); } }
        public DateTime IssuedOn { get { return issuedOn; } set { SetProperty(ref issuedOn, value); } }
        public string Owner { get { return owner; } set { SetProperty(ref owner, value); } }
        public ObservableCollection<LicenseFeature> Features { get { return features; } set { SetProperty(ref features, value); } }

        /// <summary>
        /// A trial is a time limited license; only a trial may come without an expiration date.
        /// </summary>
        public bool IsTrial
        {
            // Qualified with Models because the property LicenseType hides the type of the same
            // name inside this class.
            get { return licenseType == Models.LicenseType.Types.Trial; }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, e.g. "Status" when called from
        /// the Status setter.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
