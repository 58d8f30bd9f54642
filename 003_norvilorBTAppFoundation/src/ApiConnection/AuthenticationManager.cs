/*
 * Performs login and logout against the backend API through a lazily created singleton. Login
 * posts the credentials as JSON and reads the "apikey" field from a successful reply. It stores
 * that key with the credentials on the shared user model and persists it. Logout sends that key in
 * a request header. Both methods check for internet access first and catch every exception, so
 * they report failure only through AuthRequestResult: "408" when offline or on a WebException,
 * "code : reason" on an HTTP error, or otherwise the exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using norvilor.BTApp.Foundation.ApiConnection.Helper;
using norvilor.BTApp.Foundation.Configuration;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using Xamarin.Essentials;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Web Services with access to backend
    /// </summary>
    public class AuthenticationManager
    {
        #region Singleton

        private static readonly object singletonLock = new object();

        private static AuthenticationManager _authenticationManager;

        private AuthenticationManager()
        {

        }


        public static AuthenticationManager Instance
        {
            get
            {
                // Every access takes the lock, so callers that arrive at the same moment on first
                // use still end up sharing one instance.
                lock (singletonLock)
                {
                    if (_authenticationManager == null)
                    {
                        _authenticationManager = new AuthenticationManager();
                    }

                    return _authenticationManager;
                }
            }
        }

        #endregion

        #region API Requests

        /// <summary>
        /// Post a request an authentication from the api with username and passowrd
        /// </summary>
        public async Task<AuthRequestResult> Login(string userName, string password)
        {
            try
            {
                // Each call creates and disposes its own client, so the headers added below apply
                // only to this request.
                using (HttpClient client = new HttpClient())
                {
                    Uri requestUri = new Uri(BaseConfig.ApiUri + @"/login");

                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.XRequestedWith, "XMLHttpRequest");

                    var loginInfo = new Dictionary<string, string>
                {
                    {"username", userName},
                    {"password", password}
                };
                    var content =
                        new StringContent(JsonConvert.SerializeObject(loginInfo), Encoding.UTF8, "application/json");

                    // decide to establish online connection

                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        // get api key
                        HttpResponseMessage response = await client.PostAsync(requestUri, content);

                        if (response.IsSuccessStatusCode)
                        {
                            var httpResult = await response.Content.ReadAsStringAsync();

                            // A reply without an "apikey" field throws here, and the caller then
                            // gets the exception message as the failure text.
                            string httpKey = JObject.Parse(httpResult)["apikey"].ToString();
                            var storedUser = UserDataAccess.GetUser.UserModel;
                            // If the stored user's login matches, ignoring case, a clone of that
                            // user is updated, so its other fields are kept. If the login differs
                            // or no user is stored, the model is replaced by a new user that holds
                            // only the login, password and key.
                            if (string.Equals(storedUser?.Login, userName, StringComparison.OrdinalIgnoreCase))
                            {
                                var newUser = storedUser.Clone();
                                    newUser.Login = userName;
                                    newUser.Password = password;                                    
                                    newUser.ApiKey = httpKey;

                                UserDataAccess.GetUser.UserModel = newUser;
                            }
                            else
                            {
                                UserDataAccess.GetUser.UserModel = new User { Login = userName, Password = password, ApiKey = httpKey };
                            }
                            // save data locally
                            UserDataAccess.SaveUser();
                            
                            // The key is returned as Response so that the caller can pass it to
                            // Logout.
                            return new AuthRequestResult(true, httpKey);
                        }

                        // Failure text uses the numeric status code, e.g. "401 : Unauthorized".
                        string requestResult = $"{(int)response.StatusCode} : {response.ReasonPhrase}";
                        return new AuthRequestResult(false, requestResult);
                    }
                    else
                    {
                        // No request is sent without internet access, and the result mimics an
                        // HTTP 408.
                        return new AuthRequestResult(false, $"{(int)HttpStatusCode.RequestTimeout}");
                    }
                }
            }
            catch (WebException)
            {
                // Network-level failures are reported the same way as being offline.
                return new AuthRequestResult(false, $"{(int)HttpStatusCode.RequestTimeout}");
            }
            catch (Exception e)
            {
                return new AuthRequestResult(false, e.Message);
            }
        }

        /// <summary>
        /// Request a logout from the api with the given api key
        /// </summary>
        public async Task<AuthRequestResult> Logout(string apiKey)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    Uri requestUri = new Uri(BaseConfig.ApiUri + @"/logout");

                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.XRequestedWith, "XMLHttpRequest");
                    // The API key travels as a request header; there is no request body.
                    client.DefaultRequestHeaders.Add(RequestHeaderKeys.ZalvevelApiKey, apiKey);
                    

                    // decide to establish online connection

                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        var response = await client.GetAsync(requestUri);

                        if (response.IsSuccessStatusCode)
                        {
                            var httpResult = await response.Content.ReadAsStringAsync();

                            // The response body is read, but a successful result always carries
                            // the fixed text "Logout".
                            return new AuthRequestResult(true, "Logout");
                        }
                        else
                        {
                            // Here the status code is formatted by its enum name, e.g. "NotFound :
                            // Not Found", while Login uses the numeric form.
                            string requestResult = $"{response.StatusCode} : {response.ReasonPhrase}";
                            return new AuthRequestResult(false, requestResult);
                        }
                    }
                    else
                    {
                        return new AuthRequestResult(false, $"{(int)HttpStatusCode.RequestTimeout}");
                    }
                }
            }
            catch (WebException)
            {
                return new AuthRequestResult(false, $"{(int)HttpStatusCode.RequestTimeout}");
            }
            catch (Exception e)
            {
                return new AuthRequestResult(false, e.Message);
            }
        }
        #endregion
    }
}
