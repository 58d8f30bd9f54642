/*
 * Holds shared API constants: the absolute base URI built from configuration with a trailing
 * slash, two quoted date-time patterns and a query parameter name.
 */
using System;
using norvilor.BTApp.Foundation.Configuration;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public static class ZalvevelApiDefaults
    {
        public static Uri ApiBaseUri { get; } = new Uri($"{BaseConfig.ApiUri}/", UriKind.Absolute);

        // Formats
        public const string DateTimeFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";
        /// <summary>
        /// Same layout as DateTimeFormat, with six digits of fractional seconds after a dot.
        /// </summary>
        public const string DateTimeWithUsFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffffff";
        public const string CultureQueryParameter = "culture";
    }
}
