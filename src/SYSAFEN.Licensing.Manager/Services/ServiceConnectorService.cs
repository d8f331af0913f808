/*
 * Wraps each call from the manager to the local license service over a named pipe and turns
 * connection failures into default return values. Each method logs its call, then runs its request
 * through ExecuteConnectionAction, which reaches the service through pipeProxy. pipeProxy rebuilds
 * the static channel factory and the proxy whenever either one is not open. Per-application
 * license answers and the login state are cached for ten minutes, and calls that change licenses
 * or login clear or overwrite those entries. XML replies are parsed into XmlDocument, and a parse
 * failure ends up as a null result.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using SYSAFEN.Licensing.Manager.MessengerClasses;
using SYSAFEN.Licensing.Manager.ViewModels;
using SYSAFEN.Licensing.Shared.ServiceContracts;

namespace SYSAFEN.Licensing.Manager.Services
{
    internal class ServiceConnectorService
    {
        private const string pipeAddress = "net.pipe://localhost/SYSAFEN.Licensing.Service.Pipe";

        /// <summary>
        /// Every message sent to this address carries a ClientId header, in the empty namespace,
        /// that holds the current process id.
        /// </summary>
        private static EndpointAddress servicePipe = new EndpointAddress(new Uri(pipeAddress),
                                                                         AddressHeader.CreateAddressHeader("ClientId", string.Empty, System.Diagnostics.Process.GetCurrentProcess().Id));

        /// <summary>
        /// These caches are keyed by the application Guid's string form and hold a boxed bool. They
        /// are separate instances so that InvalidateCache can drop all their entries by disposing
        /// and replacing them.
        /// </summary>
        private static MemoryCache __cache_IsAvailableLicense = new MemoryCache("IsAvailableLicense");
        private static MemoryCache __cache_IsValidAppLicense = new MemoryCache("IsValidAppLicense");

        private static ChannelFactory<ILicenseMan> _channelFactory;
        private static ChannelFactory<ILicenseMan> channelFactory
        {
            get
            {
                // A missing factory, or one in any state other than Opened, is replaced. A new
                // factory starts in the Created state, and CreateChannel in pipeProxy opens it, so
                // later reads see it as Opened.
                if (_channelFactory == null || _channelFactory.State != CommunicationState.Opened)
                {
                    _channelFactory = new ChannelFactory<ILicenseMan>(new NetNamedPipeBinding(), servicePipe);
                }
                return _channelFactory;
            }
        }

        private static ILicenseMan _pipeProxy;
        private static ILicenseMan pipeProxy
        {
            get
            {
                // A proxy made from a factory that is not open is dropped, so a new factory always
                // gets a new proxy.
                if(_channelFactory == null || _channelFactory.State != CommunicationState.Opened)
                {
                    _pipeProxy = null;
                }
                // A proxy that is faulted, closed, or still Created because no call has used it
                // yet is aborted and replaced with a fresh channel.
                if (_pipeProxy == null || ((ICommunicationObject)_pipeProxy).State != CommunicationState.Opened)
                {
                    if (_pipeProxy != null)
                    {
                        ((ICommunicationObject)_pipeProxy).Abort();
                    }
                    _pipeProxy = channelFactory.CreateChannel();
                }

                return _pipeProxy;
            }
        }
        /// <summary>
        /// Absolute lifetime of every cache entry set in this class: 10 * 60 = 600 seconds after
        /// DateTime.Now.
        /// </summary>
        private const long cacheLifetimeSeconds = 10 * 60;

        /// <summary>
        /// Removes the cached login state from MemoryCache.Default and replaces both
        /// per-application caches, so the next query of each kind goes to the service.
        /// </summary>
        internal static void InvalidateCache()
        {
            MemoryCache.Default.Remove("VPLM_IsLoggedIn");
            MemoryCache.Default.Remove("VPLM_LoggedInUserName");
            __cache_IsAvailableLicense.Dispose();
            __cache_IsAvailableLicense = new MemoryCache("IsAvailableLicense");
            __cache_IsValidAppLicense.Dispose();
            __cache_IsValidAppLicense = new MemoryCache("IsValidAppLicense");
        }

        /// <summary>
        /// Drops the cached validity and availability answers for one application, so the next
        /// check asks the service again.
        /// </summary>
        internal static void InvalidateApplicationCache(Guid appGuid)
        {
            __cache_IsValidAppLicense.Remove(appGuid.ToString());
            __cache_IsAvailableLicense.Remove(appGuid.ToString());
        }

        /// <summary>
        /// Runs a service request and returns errorReturnValue instead of throwing. The first
        /// filter must stay before the CommunicationException clause, because both of its
        /// exceptions derive from it. Those two mean the service is unreachable, so they are logged
        /// and broadcast as a ServiceCommunicationFailMessage at once.
        /// </summary>
        private static T ExecuteConnectionAction<T>(Func<T> action, T errorReturnValue, bool retry = false)
        {
            try
            {
                return action();
            }
            catch (Exception e) when (e is EndpointNotFoundException || e is CommunicationObjectFaultedException)
            {
                LogService.LogError(new Exception("Could not connect to license service.", e));
                Messenger.Default.Send(new ServiceCommunicationFailMessage(e));
                return errorReturnValue;
            }
            catch (CommunicationException e)
            {
                // retry is true only on the nested call, so there are at most two attempts. The
                // second attempt reads pipeProxy again, which replaces a faulted proxy.
                if(!retry)
                {
                    return ExecuteConnectionAction(action, errorReturnValue, retry: true);
                }
                else
                {
                    LogService.LogError(new Exception("Could not connect to license service.", e));
                    Messenger.Default.Send(new ServiceCommunicationFailMessage(e));
                    return errorReturnValue;
                }
            }
            catch (Exception e)
            {
                // Other errors thrown inside the action, such as XML or parse errors, are only
                // logged, and no message is sent.
                LogService.LogError(e);
                return errorReturnValue;
            }
        }

        internal static string GetServiceVersion()
        {
            LogService.LogInfo("GetServiceVersion");

            // Returns null when the service can't be reached; several methods below use this as a
            // reachability probe.
            return ExecuteConnectionAction(() => {
                return pipeProxy.GetVersion();
            }, null);
        }

        internal static bool IsValidAppLicense(Guid appGuid)
        {
            LogService.LogInfo($"IsValidAppLicense ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {

                // A miss returns null. A cached false is a non-null boxed bool, so it is reused as
                // well.
                var value = __cache_IsValidAppLicense.Get(appGuid.ToString());
                if (value != null)
                {
                    LogService.LogDebug($"Using cached value ({value})");
                    return (bool)value;
                }

                bool ret = pipeProxy.IsValidAppLicense(appGuid);

                // Only real service answers are stored. When the call throws, false comes from
                // ExecuteConnectionAction and nothing is cached.
                __cache_IsValidAppLicense.Set(appGuid.ToString(), ret, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

                return ret;
            }, false);
        }

        internal static bool IsAvailableAppLicense(Guid appGuid)
        {
            LogService.LogInfo($"IsAvailableAppLicense ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {

                var value = __cache_IsAvailableLicense.Get(appGuid.ToString());
                if (value != null)
                {
                    LogService.LogDebug($"Using cached value ({value})");
                    return (bool)value;
                }

                bool ret = pipeProxy.IsAvailableAppLicense(appGuid);

                __cache_IsAvailableLicense.Set(appGuid.ToString(), ret, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

                return ret;
            }, false);
        }

        internal static XmlDocument GetAppLicenseInfo(Guid appGuid)
        {
            LogService.LogInfo($"GetAppLicenseInfo ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {

                // A null or empty reply yields null without any attempt to parse it.
                string ret = pipeProxy.GetAppLicenseInfo(appGuid);
                LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                if (!string.IsNullOrEmpty(ret))
                {
                    // Parse errors are caught here so that the log entry names this method.
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(ret);
                        return xmlDoc;
                    }
                    catch(Exception e)
                    {
                        LogService.LogError(new Exception($"ServiceConnectorService.GetAppLicenseInfo => There was an error loading XML string.", e));
                        return null;
                    }
                }
                else
                    return null;
            }, null);
        }

        internal static bool IsValidAppFeature(Guid appGuid, string featureId)
        {
            LogService.LogInfo($"IsValidAppFeature ({appGuid.ToString()}, {featureId})");

            return ExecuteConnectionAction(() => {
                return pipeProxy.IsValidAppFeature(appGuid, featureId);
            }, false);
        }

        internal static string[][] GetAvailableAppFeatures(Guid appGuid)
        {
            LogService.LogInfo($"GetAvailableAppFeatures ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {
                return pipeProxy.GetAvailableAppFeatures(appGuid);
            }, null);
        }

        internal static XmlDocument GetApplicationList()
        {
            LogService.LogInfo("GetApplicationList");

            return ExecuteConnectionAction(() => {

                // A null version means the service is unreachable. Throwing
                // EndpointNotFoundException sends this down the unreachable branch of
                // ExecuteConnectionAction, which returns null.
                if (GetServiceVersion() == null)
                    throw new EndpointNotFoundException();

                if (WebLoginService.EnsureIsLoggedIn())
                {
                    string ret = pipeProxy.GetApplicationList();
                    LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(ret);
                    return xmlDoc;
                }
                else
                {
                    LogService.LogDebug("Couldn't ensure user logged in. Can't get application list.");
                    return null;
                }

            }, null);
        }
        /// <summary>
        /// Holds the machine id for the life of the process once a non-null reply arrives. A null
        /// reply is not kept, so it is requested again next time.
        /// </summary>
        private static string machineIdCache;
        internal static string GetMachineId()
        {
            LogService.LogInfo("GetMachineId");

            return ExecuteConnectionAction(() => {
                if (machineIdCache == null)
                    machineIdCache = pipeProxy.GetMachineId();
                return machineIdCache;
            }, null);
        }

        internal static XmlDocument ActivateLicense(Guid appGuid)
        {
            LogService.LogInfo($"ActivateLicense ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {
                if (WebLoginService.EnsureIsLoggedIn())
                {
                    string ret = pipeProxy.ActivateLicense(appGuid);

                    // The application's cached answers are cleared before the reply is parsed, so
                    // they are dropped even when the reply is not valid XML.
                    InvalidateApplicationCache(appGuid);

                    LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(ret);
                    return xmlDoc;
                }
                else
                {
                    LogService.LogDebug("Couldn't ensure user logged in. Can't activate license.");
                    return null;
                }
            }, null);
        }

        internal static XmlDocument ReleaseLicense(Guid appGuid)
        {
            LogService.LogInfo($"ReleaseLicense ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {
                if (WebLoginService.EnsureIsLoggedIn())
                {
                    string ret = pipeProxy.ReleaseLicense(appGuid);

                    InvalidateApplicationCache(appGuid);

                    LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(ret);
                    return xmlDoc;
                }
                else
                {
                    LogService.LogDebug("Couldn't ensure user logged in. Can't release license.");
                    return null;
                }
            }, null);
        }

        internal static XmlDocument ReleaseOtherPCLicense(Guid appGuid, string otherMachineID, string otherMachineName)
        {
            LogService.LogInfo($"ReleaseLicense ({appGuid.ToString()})");

            return ExecuteConnectionAction(() => {
                // Unlike ReleaseLicense, this request is made without a login check.
                string ret = pipeProxy.ReleaseOtherPCLicense(appGuid, otherMachineID, otherMachineName);

                InvalidateApplicationCache(appGuid);

                LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(ret);
                return xmlDoc;
            }, null);
        }

        internal static bool IsLoggedIn(bool ignoreCache = false)
        {
            LogService.LogInfo("IsLoggedIn");

            return ExecuteConnectionAction(() => {
                // ignoreCache only skips the cache read; the fresh answer still replaces the
                // cached value.
                if (!ignoreCache)
                {
                    var value = MemoryCache.Default.Get("VPLM_IsLoggedIn");
                    if (value != null)
                    {
                        LogService.LogDebug($"Using cached value ({value})");
                        return (bool)value;
                    }
                }
                bool ret = pipeProxy.IsLoggedIn();

                MemoryCache.Default.Set("VPLM_IsLoggedIn", ret, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

                return ret;
            }, false);
        }

        internal static string GetLoggedInUserName()
        {
            LogService.LogInfo("GetLoggedInUserName");

            return ExecuteConnectionAction(() => {

                var value = MemoryCache.Default.Get("VPLM_LoggedInUserName");
                if (value != null)
                {
                    LogService.LogDebug($"Using cached value ({value})");
                    return (string)value;
                }

                // A null name is stored as an empty string, because a cached null would read as a
                // miss and send every call to the service.
                string ret = pipeProxy.GetLoggedInUserName() ?? "";

                MemoryCache.Default.Set("VPLM_LoggedInUserName", ret, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

                return ret;
            }, null);
        }

        /// <summary>
        /// A lambda can't assign an out parameter. The lambda therefore returns the success flag
        /// and the server message as a KeyValuePair, which is unpacked afterwards. The fallback
        /// pair gives false and a null message.
        /// </summary>
        internal static bool Login(string username, SecureString password, bool keepSignedIn, out string serverMessage, bool retry = false)
        {
            LogService.LogInfo($"Login ({username})");
            serverMessage = null;
            string pwd = WebLoginService.ConvertToUnsecureString(password);

            var result = ExecuteConnectionAction(() => {
                LogService.LogDebug("Sending login request through the license service.");
                string _serverMessage = null;
                bool ret = pipeProxy.Login(username, pwd, keepSignedIn, out _serverMessage);

                LogService.LogDebug(ret ? "Login was successful." : $"Login attempt failed. Server message: {_serverMessage}");
                if (ret)
                {
                    // On success the cache is filled with the given username without asking the
                    // service, and listeners are told the user is now logged in.
                    MemoryCache.Default.Set("VPLM_IsLoggedIn", true, DateTime.Now.AddSeconds(cacheLifetimeSeconds));
                    MemoryCache.Default.Set("VPLM_LoggedInUserName", username, DateTime.Now.AddSeconds(cacheLifetimeSeconds));
                    Messenger.Default.Send(new LoginStatusChangedMessage() { 
                        IsLoggedIn = true,
                        LoggedInUserName = username
                    });
                }
                return new KeyValuePair<bool, string>(ret, _serverMessage);
            }, new KeyValuePair<bool, string>(false, null));
            // Drops this method's reference to the plain-text password once the request is
            // finished.
            pwd = null;
            serverMessage = result.Value;
            return result.Key;
        }

        internal static bool Logout()
        {
            LogService.LogInfo("Logout");

            return ExecuteConnectionAction(() => {
                bool ret = pipeProxy.Logout();

                if (ret)
                {
                    // After a logout, false and an empty name are cached, so IsLoggedIn and
                    // GetLoggedInUserName answer without a service call.
                    MemoryCache.Default.Set("VPLM_IsLoggedIn", false, DateTime.Now.AddSeconds(cacheLifetimeSeconds));
                    MemoryCache.Default.Set("VPLM_LoggedInUserName", "", DateTime.Now.AddSeconds(cacheLifetimeSeconds));
                    Messenger.Default.Send(new LoginStatusChangedMessage() { 
                        IsLoggedIn = false
                    });
                }

                return ret;
            }, false);
        }

        internal static XmlDocument GetApplicationVersion(string appId)
        {
            LogService.LogInfo("GetApplicationVersion");

            return ExecuteConnectionAction(() => {

                if (GetServiceVersion() == null)
                    throw new EndpointNotFoundException();

                string ret = pipeProxy.GetApplicationVersion(appId);
                LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(ret);
                return xmlDoc;

            }, null);
        }

        internal static Version GetApplicationInstalledVersion(string appId)
        {
            LogService.LogInfo("GetApplicationInstalledVersion");

            return ExecuteConnectionAction(() => {

                if (GetServiceVersion() == null)
                    throw new EndpointNotFoundException();

                string ret = pipeProxy.GetApplicationInstalledVersion(appId);
                LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                // A null reply or one that is not a version string makes the constructor throw;
                // ExecuteConnectionAction logs the error and returns null.
                return new Version(ret);
            }, null);
        }

        internal static DateTime? GetApplicationInstallationTime(string appId)
        {
            LogService.LogInfo("GetApplicationInstallationTime");

            return ExecuteConnectionAction(() => {

                if (GetServiceVersion() == null)
                    throw new EndpointNotFoundException();

                string ret = pipeProxy.GetApplicationInstallationTime(appId);
                LogService.LogDebug($"Result from license service:{Environment.NewLine}{ret}");
                // DateTime.Parse reads the reply in the current culture; a reply it cannot parse
                // ends up as null.
                return new DateTime?(DateTime.Parse(ret));
            }, null);
        }
    }
}
