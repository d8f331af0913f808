/*
 * Persists two settings as strings in registry storage: the login cookies and the time update
 * information was last fetched from the server. The cookies are stored as a cookie header and
 * parsed back against ServerInfo.Host. A missing value reads as an empty cookie collection or
 * DateTime.MinValue, and a null cookie collection is stored as an empty header.
 */
using System;
using System.Net;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib
{
    internal static class Settings
    {
		internal static CookieCollection LoginCookies
		{
			get
			{
				string cookiesHeader = (string)RegistryStorageService.GetSetting("LoginCookies");

				if (cookiesHeader == null)
					return new CookieCollection();
				else
					return CookieUtil.GetAllCookiesFromHeader(cookiesHeader, ServerInfo.Host);
			}
			set
			{
				RegistryStorageService.SetSetting("LoginCookies", CookieUtil.GetHeaderFromCookieCollection(value ?? new CookieCollection()));
			}
		}


		internal static DateTime UpdateInfosLastReteivedFromServer
		{
			get
			{
				string dateAsString = (string)RegistryStorageService.GetSetting("UpdateInfosLastReteivedFromServer");

				if (!DateTime.TryParse(dateAsString, out var dateTime))
				{
					dateTime = default;
				}

				return dateTime;
			}
			set
			{
				// Written with the current culture's ToString and read back with the current
				// culture's TryParse.
				RegistryStorageService.SetSetting("UpdateInfosLastReteivedFromServer", value.ToString());
			}
		}
	}
}
