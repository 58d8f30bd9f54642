/*
 * Holds relative server route templates. The constructor rejects null or empty text, and a set of
 * shared instances names the routes the typed clients use. The client substitutes route values
 * into a template and joins the result to the base URI.
 */
using System;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public class ZalvevelApiLocation
    {
        /// <summary>
        /// Only null or empty text is rejected. Whitespace or a leading slash is kept as given, and
        /// ReplaceRouteValues drops the empty segment that a leading slash would make.
        /// </summary>
        public ZalvevelApiLocation(string routeTemplate)
        {
            if (string.IsNullOrEmpty(routeTemplate))
            {
                throw new ArgumentException("Value must not be null or empty.", nameof(routeTemplate));
            }
            RouteTemplate = routeTemplate;
        }

        /// <summary>
        /// May contain {name} or {*name} parameters that are filled from route values, and doubled
        /// braces stand for literal braces.
        /// </summary>
        public string RouteTemplate { get; }

        /// <summary>
        /// These shared instances are the known server routes, and each is resolved against
        /// ZalvevelApiDefaults.ApiBaseUri by the client.
        /// </summary>
        public static ZalvevelApiLocation UserApplication { get; } = new ZalvevelApiLocation("user/app");

        public static ZalvevelApiLocation UserApplicationPicture { get; } = new ZalvevelApiLocation("user/app/img_data");

        public static ZalvevelApiLocation UserApplicationHistory { get; } = new ZalvevelApiLocation("user/app/history");

        public static ZalvevelApiLocation UserApplicationMerge { get; } = new ZalvevelApiLocation("user/app/merge");

        public static ZalvevelApiLocation UserServerTime { get; } = new ZalvevelApiLocation("user/servertime");

        public static ZalvevelApiLocation PmPeriod { get; } = new ZalvevelApiLocation("pm/period");

        public static ZalvevelApiLocation PmDriveUnit { get; } = new ZalvevelApiLocation("pm/driveunit");

        public static ZalvevelApiLocation PmVolume { get; } = new ZalvevelApiLocation("pm/volume");

        public static ZalvevelApiLocation PmProductFamily { get; } = new ZalvevelApiLocation("pm/productfamily");

        /// <summary>
        /// None of these templates has parameters, so each resolves to a fixed path under the base
        /// URI whatever route values are passed.
        /// </summary>
        public static ZalvevelApiLocation PmProductFamilyImage { get; } = new ZalvevelApiLocation("pm/productfamily/image");

        public static ZalvevelApiLocation PmProductFamily_DriveUnit_Relation { get; } = new ZalvevelApiLocation("pm/productfamily_driveunit");

        public static ZalvevelApiLocation PmProductFamily_Volume_Relation { get; } = new ZalvevelApiLocation("pm/productfamily_volume");

        public static ZalvevelApiLocation PmProductFamily_Period_Relation { get; } = new ZalvevelApiLocation("pm/productfamily_period");

        public static ZalvevelApiLocation PmLubricant { get; } = new ZalvevelApiLocation("pm/lubricant");
    }
}
