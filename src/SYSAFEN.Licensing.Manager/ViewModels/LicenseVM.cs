/*
 * Wraps a License model for data binding: every property reads through to the model on each get,
 * and the model's PropertyChanged events are re-raised under the same names. The flags for expiry,
 * license kind and whether the license belongs to this machine are computed on every read rather
 * than stored.
 */
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Manager.Services;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    public class LicenseVM : ViewModelBase
    {
        public LicenseVM(License model)
        {
            this.Model = model;

            // Only the model's own property names are forwarded, so derived properties such as
            // IsExpired or MachineNameFormatted refresh in bindings only when the model raises
            // those exact names.
            this.Model.PropertyChanged +=
                (s, e) => this.RaisePropertyChanged(e.PropertyName);
        }

        public License Model { get; private set; }

        public Guid Id
        {
            get { return this.Model.Id; }
        }

        public LicenseStatus Status
        {
            get { return this.Model.Status; }
        }

        public DateTime ExpirationDate
        {
            get { return this.Model.ExpirationDate; }
        }

        /// <summary>
        /// Compares against the current UTC time with one day of grace; for example, an
        /// ExpirationDate at midnight stays unexpired until the following midnight UTC has passed.
        /// </summary>
        public bool IsExpired
        {
            //add one day to LicenseManagerServer time
            get { return ExpirationDate + new TimeSpan(1, 0, 0, 0) < DateTime.UtcNow; }
        }
        
        public LicenseType.Types LicenseType
        {
            get { return this.Model.LicenseType; }
        }

        public bool IsPerpetual
        {
            get { return LicenseType == SYSAFEN.Licensing.Shared.Models.LicenseType.Types.Perpetual; }
        }

        public bool IsTrial
        {
            get { return LicenseType == SYSAFEN.Licensing.Shared.Models.LicenseType.Types.Trial; }
        }

        public bool IsSubscription
        {
            get { return LicenseType == SYSAFEN.Licensing.Shared.Models.LicenseType.Types.Subscription; }
        }

        public string PrettyLicenseType
        {
            get { return this.Model.PrettyLicenseType; }
        }


        public Guid ApplicationId
        {
            get { return this.Model.ApplicationId; }
        }

        public string ApplicationName
        {
            get { return this.Model.ApplicationName; }
        }

        public string MachineId
        {
            get { return this.Model.MachineId; }
        }

        public string MachineName
        {
            get { return this.Model.MachineName; }
        }

        //Either "This Machine" or MachineName
        public string MachineNameFormatted
        {
            get { return (IsActiveOnThisMachine ? "This Machine" : this.Model.MachineName); }
        }

        public DateTime IssuedOn
        {
            get { return this.Model.IssuedOn; }
        }

        public ObservableCollection<LicenseFeature> Features
        {
            get { return this.Model.Features; }
        }

        /// <summary>
        /// Asks ServiceConnectorService for the machine ID on every read and compares the strings
        /// exactly, case included; MachineNameFormatted depends on this result.
        /// </summary>
        public bool IsActiveOnThisMachine
        {
            get { return MachineId == ServiceConnectorService.GetMachineId(); }
        }
    }
}
