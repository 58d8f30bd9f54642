/*
 * Supplies API keys from the stored logged-in user: CurrentApiKey returns the saved key, and
 * AuthenticateAsync logs in again with the saved login and password to get a new one.
 */
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public class ZalvevelApiKeyProvider : IZalvevelApiKeyProvider
    {
        public string CurrentApiKey => UserDataAccess.GetUser.UserModel.ApiKey;

        public async Task<string> AuthenticateAsync(CancellationToken cancellationToken)
        {
            User user = UserDataAccess.GetUser.UserModel;
            if (user == null)
            {
                throw new UnauthorizedAccessException("User is not logged in.");
            }

            var result = await AuthenticationManager.Instance.Login(user.Login, user.Password);

            // A failed login gives null, which ApplyApiKey treats as no key and so returns false.
            return result.IsSuccess ? result.Response : null;
        }
    }
}
