using norvilor.BTApp.Foundation.Models;
using System;

namespace norvilor.BTApp.Foundation
{
  /// <summary>
  /// DataFetchHandler used to invoke general data request
  /// </summary>
  public class DataFetchHandler
  {
    /// <summary>
    /// Lazily created singleton. The lock makes sure only one instance is ever built.
    /// </summary>
    private static readonly object singletonLock = new object();
    private static DataFetchHandler _instance = null;

    public event EventHandler<DataFetchModel> FetchData;

    public static DataFetchHandler Instance
    {
      get
      {
        lock (singletonLock)
        {
          if (_instance == null)
          {
            _instance = new DataFetchHandler();
          }

          return _instance;
        }
      }
    }

    /// <summary>
    /// Invoke to inform all subscribers that a data request is available
    /// </summary>
    /// <param name="dataModel">Model that stores information about the request</param>
    public void InvokeDataHandler(DataFetchModel dataModel)
    {
      FetchData?.Invoke(this, dataModel);
    }
  }
}
