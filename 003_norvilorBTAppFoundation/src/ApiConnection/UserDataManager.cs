/*
 * Fetches the signed-in user's customers and customer areas from the web API, retrying once after
 * a fresh login when a call fails. Each public method reads the stored user, calls a private
 * loader with the stored API key, and on any failure, including having no network, logs in again
 * through AuthenticationManager and repeats the call with the new key. Loaders open a new
 * HttpClient per call, send the API key header, check connectivity before requesting, and parse
 * the JSON body with Newtonsoft.Json. Errors come back in the result objects' IsSuccess and Error
 * fields rather than as exceptions.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using norvilor.BTApp.Foundation.Configuration;
using norvilor.BTApp.Foundation.ApiConnection.Helper;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using Xamarin.Essentials;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class UserDataManager
    {
        /// <summary>
        /// Lazily created single instance, only ever assigned inside the lock below.
        /// </summary>
        private static UserDataManager _userDataManager;
        private static readonly object singletonLock = new object();
        private UserDataManager()
        {

        }

        public static UserDataManager Instance
        {
            get
            {
                // The lock makes concurrent first reads create only one instance.
                lock (singletonLock)
                {
                    if (_userDataManager == null)
                    {
                        _userDataManager = new UserDataManager();
                    }
                }
                return _userDataManager;
            }
        }

        /// <summary>
        /// Gets the user's customers, repeating the request once with a new key if the stored key
        /// is rejected or the call fails for any other reason.
        /// </summary>
        public async Task<UserCustomerResponseResult> GetUserCustomers()
        {
            try
            {
                // The saved credentials are read here because the retry path needs the login and
                // password as well as the key.
                User currentUser = UserDataAccess.GetUser.UserModel;
                var result = await this.LoadUserCustomers(currentUser.ApiKey);
                if (!result.IsSuccess)
                {
                    // On success, Login's Response carries the new API key; on failure it carries
                    // the error text, which becomes the result's Error below.
                    var reAuth = await AuthenticationManager.Instance.Login(currentUser.Login, currentUser.Password);

                    if (reAuth.IsSuccess)
                    {
                        result = await this.LoadUserCustomers(reAuth.Response);
                        // ApiKey is set only on this retry path, so a first-try success leaves it
                        // null and a non-null value signals that the key changed.
                        result.ApiKey = reAuth.Response;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Error = reAuth.Response;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                // Covers failures outside the loaders, such as missing stored user data or a
                // failed login call.
                return new UserCustomerResponseResult { IsSuccess = false, Error = e.Message };
            }
        }

        /// <summary>
        /// Same retry-after-login flow as GetUserCustomers, but the result is limited to areas
        /// belonging to customerId.
        /// </summary>
        public async Task<UserCustomerAreaResponseResult> GetCustomerArea(string customerId)
        {
            try
            {
                User currentUser = UserDataAccess.GetUser.UserModel;
                var result = await this.LoadCustomerAreas(customerId, currentUser.ApiKey);
                if (!result.IsSuccess)
                {
                    var reAuth = await AuthenticationManager.Instance.Login(currentUser.Login, currentUser.Password);

                    if (reAuth.IsSuccess)
                    {
                        result = await this.LoadCustomerAreas(customerId, reAuth.Response);
                        result.ApiKey = reAuth.Response;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Error = reAuth.Response;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                return new UserCustomerAreaResponseResult { IsSuccess = false, Error = e.Message };
            }
        }


        /// <summary>
        /// Makes one GET to /user/customer with the given key, with no retry; every outcome is
        /// reported through the returned object.
        /// </summary>
        private async Task<UserCustomerResponseResult> LoadUserCustomers(string apiKey)
        {
            UserCustomerResponseResult responseResult = new UserCustomerResponseResult();
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var uri = new Uri($"{BaseConfig.ApiUri}/user/customer");
                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.XRequestedWith, "XMLHttpRequest");
                    // The key travels as a default header on this short-lived client, so it is
                    // sent only with this request.
                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.ZalvevelApiKey, apiKey);

                    // With no internet access no request is made and the shared connection error
                    // code is returned.
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        responseResult.IsSuccess = false;
                        responseResult.Error = ConnectionErrorCode.ConnectionError;
                    }
                    else
                    {
                        HttpResponseMessage httpResponse = await client.GetAsync(uri);
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            var resultStr = await httpResponse.Content.ReadAsStringAsync();
                            responseResult.Response = Newtonsoft.Json.JsonConvert.DeserializeObject<UserCustomer>(resultStr);
                            responseResult.IsSuccess = true;
                        }
                        else
                        {
                            responseResult.IsSuccess = false;
                            // A non-success status reports only the reason phrase, not the
                            // response body.
                            responseResult.Error = httpResponse.ReasonPhrase;
                        }
                    }
                }
            }
            catch (System.Net.WebException)
            {
                responseResult.IsSuccess = false;
                responseResult.Error = ConnectionErrorCode.ConnectionError;
            }
            catch (Exception e)
            {
                responseResult.IsSuccess = false;
                responseResult.Error = e.Message;
            }

            return responseResult;
        }

        /// <summary>
        /// Loads every area the user can see from /user/account and keeps only those whose
        /// CustomerId exactly matches customerId, case-sensitively.
        /// </summary>
        private async Task<UserCustomerAreaResponseResult> LoadCustomerAreas(string customerId, string apiKey)
        {
            UserCustomerAreaResponseResult responseResult = new UserCustomerAreaResponseResult();
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var uri = new Uri($"{BaseConfig.ApiUri}/user/account");
                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.XRequestedWith, "XMLHttpRequest");
                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.ZalvevelApiKey, apiKey);

                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        responseResult.IsSuccess = false;
                        responseResult.Error = ConnectionErrorCode.ConnectionError;
                    }
                    else
                    {
                        HttpResponseMessage httpResponse = await client.GetAsync(uri);
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            var resultStr = await httpResponse.Content.ReadAsStringAsync();
                            var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<UserCustomerArea>(resultStr).Data;
                            // If the response has no Data list, Where throws
                            // ArgumentNullException, which the generic catch turns into an error
                            // message.
                            var areaList = jsonData.Where(item => item.CustomerId == customerId).ToList();
                            // ResultsTotal is recomputed from the filtered list, e.g. 5 areas
                            // returned with 2 matching give ResultsTotal 2.
                            responseResult.Response = new UserCustomerArea { ResultsTotal = areaList.Count, Data = areaList };
                            responseResult.IsSuccess = true;
                        }
                        else
                        {
                            responseResult.IsSuccess = false;
                            responseResult.Error = httpResponse.ReasonPhrase;
                        }
                    }
                }
            }
            catch (System.Net.WebException)
            {
                responseResult.IsSuccess = false;
                responseResult.Error = ConnectionErrorCode.ConnectionError;
            }
            catch (Exception e)
            {
                responseResult.IsSuccess = false;
                responseResult.Error = e.Message;
            }

            return responseResult;
        }
    }

    /// <summary>
    /// Outcome of GetUserCustomers: Response holds the parsed customers, Error the failure text,
    /// and ApiKey a newly issued key when one was obtained.
    /// </summary>
    public class UserCustomerResponseResult
    {
        public bool IsSuccess { get; set; }

        public string ApiKey { get; set; }

        public string Error { get; set; }

        public UserCustomer Response { get; set; }
    }

    /// <summary>
    /// Outcome of GetCustomerArea, with the same field meanings as UserCustomerResponseResult.
    /// </summary>
    public class UserCustomerAreaResponseResult
    {
        public bool IsSuccess { get; set; }

        public string ApiKey { get; set; }

        public string Error { get; set; }
        public UserCustomerArea Response { get; set; }
    }
}
