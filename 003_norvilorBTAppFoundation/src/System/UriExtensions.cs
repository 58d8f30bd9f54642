/*
 * Adds query parameters to a Uri, keeping its existing query and appending each pair escaped with
 * Uri.EscapeDataString and joined by '&'. Keys already present are added again rather than
 * replaced. For query a=1 and the pair (b, "x y"), the resulting query is a=1&b=x%20y.
 */
namespace System {

  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  static public class UriExtensions
  {
    static public Uri AppendQuery(this Uri uri, IEnumerable<KeyValuePair<string, string>> queryValues)
    {
      if (uri == null)
      {
        throw new ArgumentNullException(nameof(uri));
      }

      if (queryValues == null)
      {
        throw new ArgumentNullException(nameof(queryValues));
      }

      var builder = new StringBuilder(uri.Query.TrimStart('?'));
      foreach (var kvp in queryValues)
      {
        AppendSingleQueryValue(builder, kvp.Key, kvp.Value);
      }

      var result = new UriBuilder(uri)
      {
        Query = builder.ToString()
      };

      return result.Uri;
    }

    static private void AppendSingleQueryValue(StringBuilder builder, string name, string value)
    {
      if (builder.Length > 0)
      {
        builder.Append("&");
      }

      name = Uri.EscapeDataString(name);
      value = Uri.EscapeDataString(value);

      builder.Append(name);
      builder.Append("=");
      builder.Append(value);
    }
  }
}
