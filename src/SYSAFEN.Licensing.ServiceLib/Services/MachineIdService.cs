using System;
using System.IO;
using Microsoft.Win32;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    public static class MachineIdService
    {
        private const string machineIdFile = "/etc/machine-id";

        /// <summary>
        /// A stable id of this machine: the MachineGuid that Windows keeps in the registry, else
        /// the system's machine-id (Linux), else the machine's name.
        /// </summary>
        public static string GetMachineId()
        {
            var machineId = (string)RegistryUtil.RegistryGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            if (string.IsNullOrEmpty(machineId) && File.Exists(machineIdFile))
            {
                machineId = File.ReadAllText(machineIdFile).Trim();
            }
            return string.IsNullOrEmpty(machineId) ? Environment.MachineName : machineId;
        }
    }
}
