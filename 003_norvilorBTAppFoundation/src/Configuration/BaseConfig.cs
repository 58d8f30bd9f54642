/*
 * Central source of the app's links. The API address and the password-reset address are static,
 * while the localized terms, privacy, imprint and website addresses are instance properties
 * reached through the lazily created single Instance. ApiUri is the only value that can be changed
 * from outside, through the ZALVEVEL_API_URI environment variable.
 */
using System;


namespace norvilor.BTApp.Foundation.Configuration
{
    public class BaseConfig 
    {
        #region Links and URIs


        /// <summary>
        /// Read again on every access, so a changed environment variable is picked up by the next
        /// call; when the variable is unset, the built-in address is used.
        /// </summary>
        public static string ApiUri => Environment.GetEnvironmentVariable("ZALVEVEL_API_URI") ?? "https://zalvevel.vendor.example/api2.php";


        public static Uri ForgetPasswordUri => new Uri("https://zalvevel.vendor.example/guard/forgot_password");


        public string TermsAndConditionsUriEn => "https://www.vendor.example/en/contact/usage-terms-and-conditions/";


        public string TermsAndConditionsUriDe => "https://www.vendor.example/kontakt/nutzungsbedingungen/";


        public string PrivacyUriEn => "https://www.vendor.example/en/contact/privacy/";


        public string PrivacyUriDe => "https://www.vendor.example/kontakt/datenschutz/";


        public string ImprintUriEn => "https://www.vendor.example/en/contact/imprint/";


        public string ImprintUriDe => "https://www.vendor.example/kontakt/impressum/";


        public string WebsiteUriEn => "https://www.vendor.example/en/";


        public string WebsiteUriDe => "https://www.vendor.example/";


        #endregion


        #region Singleton Logic


        private BaseConfig()
        {

        }


        private static BaseConfig _instance = null;


        private static readonly object singletonLock = new object();


        public static BaseConfig Instance
        {
            get
            {
                // Every access takes the lock, so at most one instance is ever created even when
                // threads race on the first call.
                lock (singletonLock)
                {
                    if (BaseConfig._instance == null)
                    {
                        BaseConfig._instance = new BaseConfig();
                    }

                    return BaseConfig._instance;
                }
            }
        }
        #endregion
    }
}
