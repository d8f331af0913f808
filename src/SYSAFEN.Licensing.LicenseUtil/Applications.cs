/*
 * Turns user-typed application names into a fixed set of enum values and gives each value the Guid
 * that the license service calls are keyed by.
 */
using System;
using System.Collections.Generic;

namespace SYSAFEN.Licensing.LicenseUtil
{
    public static class Applications
    {
        public enum ApplicationName{
            Automap,
            ColorExtract,
            WallsAndTiles,
            Crossmap,
            Omnitiles,
            MaterialManager,
            Mosaic
        };

        /// <summary>
        /// Strips every space and underscore, then parses without regard to case, so "walls_and
        /// tiles" and "WALLS AND TILES" both give WallsAndTiles. Enum.TryParse also accepts numeric
        /// text such as "3". A null string throws on Replace.
        /// </summary>
        public static ApplicationName? TryGetApplicationName(this string appName)
        {
            ApplicationName appNameEnum;

            if (Enum.TryParse(appName.Replace(" ", "").Replace("_", ""), true, out appNameEnum))
                return appNameEnum;

            return null;
        }


        /// <summary>
        /// Commands indexes this table directly, so any new enum member needs an entry here or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<ApplicationName, Guid> AppGuids = new Dictionary<ApplicationName, Guid>() {
            { ApplicationName.Automap, new Guid("85C2531F-DC63-44DF-A98B-AA871AE1FA69") },
            { ApplicationName.ColorExtract, new Guid("113ECA80-E815-455F-98DE-43244F0C96A5") },
            { ApplicationName.WallsAndTiles, new Guid("882B2AD7-8747-4B86-98F8-8B042BCB64D6") },
            { ApplicationName.Crossmap, new Guid("62FBCBEE-2ECC-406D-BCD2-2CD560122270") },
            { ApplicationName.Omnitiles, new Guid("9FBDFD63-FA5D-4F96-BFD4-28878AB00360") },
            { ApplicationName.MaterialManager, new Guid("75098421-028D-4E19-BB35-54890508F42F") },
            { ApplicationName.Mosaic, new Guid("4CA1AA4F-5336-4F96-B847-4B3DB6B03B5A") },
        };
    }
}
