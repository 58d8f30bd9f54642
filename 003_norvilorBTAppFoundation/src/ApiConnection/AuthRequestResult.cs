namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class AuthRequestResult
    {
        public bool IsSucess { get;  }
        public string Response { get;  }

        public AuthRequestResult(bool isSucess, string response)
        {
            IsSucess = isSucess;
            Response = response;
        }
    }
}
