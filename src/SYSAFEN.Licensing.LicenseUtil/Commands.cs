/*
 * Carries out each command-line action as a call to a local license service over a named pipe,
 * prints the outcome to the console and returns whether it succeeded. Each call gets a fresh proxy
 * from a cached channel factory. Each call runs inside ExecuteConnectionAction, which turns
 * connection and other failures into a printed message and the given error value. Activate,
 * Release and List read an XML reply: the result attribute of the root Response element decides
 * success, and the optional Response/Message text explains a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYSAFEN.Licensing.Shared.ServiceContracts;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Diagnostics;
using SYSAFEN.Licensing.Shared.Models;
using System.Xml;

namespace SYSAFEN.Licensing.LicenseUtil
{
    class Commands
    {
        const string pipeAddress = "net.pipe://localhost/SYSAFEN.Licensing.Service.Pipe";

        static ChannelFactory<ILicenseMan> _channelFactory;
        /// <summary>
        /// The factory is rebuilt whenever it is missing or not in the Opened state, for example
        /// after it has faulted or closed. Otherwise the cached one is reused.
        /// </summary>
        private static ChannelFactory<ILicenseMan> channelFactory
            => _channelFactory == null || _channelFactory.State != CommunicationState.Opened ?
            (_channelFactory = new ChannelFactory<ILicenseMan>(new NetNamedPipeBinding(), servicePipe) )
            : _channelFactory;

        /// <summary>
        /// Every message on this endpoint carries a ClientId address header holding the current
        /// process id. Static fields initialise in declaration order, but channelFactory is a
        /// property read later, so this address is always set before it is used.
        /// </summary>
        static EndpointAddress servicePipe = new EndpointAddress(new Uri(pipeAddress), AddressHeader.CreateAddressHeader("ClientId", String.Empty, Process.GetCurrentProcess().Id));

        /// <summary>
        /// Each read creates a new channel, so List, which reads it twice, works over two separate
        /// channels.
        /// </summary>
        private static ILicenseMan pipeProxy => channelFactory.CreateChannel();


        /// <summary>
        /// The first catch clause must come before the plain CommunicationException clause, since
        /// both of its exception types derive from CommunicationException. Any other
        /// CommunicationException runs the action once more. Because each lambda reads pipeProxy
        /// inside itself, the retry uses a new channel. Any non-communication exception is printed
        /// in full.
        /// </summary>
        private static T ExecuteConnectionAction<T>(Func<T> action, T errorReturnValue, bool retry = false)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (ex is EndpointNotFoundException || ex is CommunicationObjectFaultedException)
            {
                Console.WriteLine("Could not connect to license service.");
                return errorReturnValue;
            }
            catch (CommunicationException)
            {
                // Only one retry is made: the recursive call passes retry: true, so a second
                // failure prints a message and returns the error value.
                if(!retry)
                    return ExecuteConnectionAction(action, errorReturnValue, retry: true);
                else
                    Console.WriteLine("Could not connect to license service.");
                return errorReturnValue;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error has occurred:");
                Console.WriteLine(ex.ToString());
                return errorReturnValue;
            }
        }

        internal static bool Login(string username, string password, bool keepSignedIn = true)
        {
            Console.WriteLine($"Attempting to login as {username}...");

            return ExecuteConnectionAction<bool>(() =>
            {
                string msg;

                // The service hands back a message through the out parameter, and it is printed
                // whether or not the login succeeded.
                bool result = pipeProxy.Login(username, password, keepSignedIn, out msg);

                Console.WriteLine(msg);

                return result;
            }, errorReturnValue: false);            
        }

        internal static bool Logout()
        {
            Console.WriteLine($"Attempting to logout...");

            return ExecuteConnectionAction<bool>(() =>
            {
                bool ret = pipeProxy.Logout();

                if (ret)
                    Console.WriteLine("You are now logged out.");
                else
                    Console.WriteLine($"Logout failed. See service log for details.");
                return ret;
            }, errorReturnValue: false);
        }

        internal static bool Activate(Applications.ApplicationName appName)
        {
            Console.WriteLine($"Attempting to activate {appName}...");
            return ExecuteConnectionAction(() =>
            {
                // The reply is expected to be XML with a root Response element. If that element or
                // its result attribute is missing, the NullReferenceException lands in the generic
                // catch and is printed.
                var response = pipeProxy.ActivateLicense(Applications.AppGuids[appName]);
                XmlDocument document = new XmlDocument();
                document.LoadXml(response);
                if (document.SelectSingleNode("/Response").Attributes["result"].Value == "success")
                {
                    Console.WriteLine($"  {appName} was activated successfully.");
                    return true;
                }
                else
                {
                    // If the failure reply has no Message text, nothing is printed beyond the
                    // "Attempting" line.
                    string errMsg = document.SelectSingleNode("/Response/Message")?.InnerText;
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        Console.Write("  Activation failed: ");
                        Console.WriteLine(errMsg);
                    }

                    return false;
                }
            }, false);
        }

        internal static bool Release(Applications.ApplicationName appName)
        {
            Console.WriteLine($"Attempting to release {appName}...");
            return ExecuteConnectionAction(() =>
            {
                // Works the same way as Activate, only with the release call and its messages.
                var response = pipeProxy.ReleaseLicense(Applications.AppGuids[appName]);
                XmlDocument document = new XmlDocument();
                document.LoadXml(response);
                if (document.SelectSingleNode("/Response").Attributes["result"].Value == "success")
                {
                    Console.WriteLine($"  {appName} was released successfully.");
                    return true;
                }
                else
                {
                    string errMsg = document.SelectSingleNode("/Response/Message")?.InnerText;
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        Console.Write("  License release failed: ");
                        Console.WriteLine(errMsg);
                    }
                }
                return false;
            }, false);
        }

        internal static bool List()
        {
            return ExecuteConnectionAction(() =>
            {
                var response = pipeProxy.GetApplicationList();
                XmlDocument document = new XmlDocument();
                document.LoadXml(response);
                if (document.SelectSingleNode("/Response").Attributes["result"].Value == "success")
                {
                    // The machine id and each license's MachineId are both lowercased, so the
                    // match ignores case.
                    var machineId = pipeProxy.GetMachineId().ToLower();

                    // The "//" path matches ApplicationInfo elements at any depth in the reply.
                    foreach (XmlNode node in document.SelectNodes("//ApplicationInfo"))
                    {
                        var appInfo = ApplicationInfoModel.ParseXml(node);
                        // An application counts as active here when at least one of its licenses
                        // is Activated and belongs to this machine. The totals on the next line
                        // come straight from the parsed model.
                        var hasActiveLicense = appInfo.Licenses.Where(l => l.Status == LicenseStatus.Activated && l.MachineId.ToLower() == machineId).Count() > 0;
                        Console.WriteLine($"{appInfo.ApplicationName}  -  {(hasActiveLicense ? "Active" : "Not active")} on this machine");
                        Console.WriteLine($"Total: {appInfo.TotalLicenses}  Active: {appInfo.TotalActiveLicenses}  Free: {appInfo.TotalFreeLicenses}");
                        Console.WriteLine();
                    }
                    return true;
                }
                else
                {
                    string errMsg = document.SelectSingleNode("/Response/Message")?.InnerText;
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        Console.Write("Could not get application list: ");
                        Console.WriteLine(errMsg);
                    }
                    return false;
                }
            }, false);
        }

        internal static bool Fix()
        {
            return ExecuteConnectionAction(() =>
            {
                // The service's boolean is returned without any console output.
                return pipeProxy.FixBrokenStoredLicenses();
            }, false);
        }
    }
}
