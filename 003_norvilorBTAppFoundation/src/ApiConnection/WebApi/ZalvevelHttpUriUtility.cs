using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    internal class ZalvevelHttpUriUtility
    {
        /// <summary>
        /// Accepts null, which gives an empty map, a ready dictionary, which is returned as is, or
        /// any object whose public properties become entries.
        /// </summary>
        public static Dictionary<string, object> ToRouteDictionary(object values)
        {
            if (values == null)
            {
                return new Dictionary<string, object>();
            }

            if (values is Dictionary<string, object> dictionary)
            {
                return dictionary;
            }

            dictionary = new Dictionary<string, object>();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(values))
            {
                dictionary[property.Name] = property.GetValue(values);
            }

            return dictionary;
        }

        public static Uri ConcatUri(Uri baseUri, string relativeUri)
        {
            var uriString = new StringBuilder(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/')).Append('/')
                .Append(relativeUri.TrimStart('/')).Append(baseUri.Query).ToString();

            return new Uri(uriString, UriKind.Absolute);
        }

        /// <summary>
        /// Substitutes the given routeValues into the url, replacing where possible the routeParameters from routeTemplate if and only if they are available in routeValues.
        /// Route parameters that have no value in routeValues are removed from the final url.
        /// </summary>
        /// <param name="routeTemplate">the server route that is the base url, possibly containing route parameters.</param>
        /// <param name="routeValues">hints for which routeParameters to substitute in-line to produce a full url.</param>
        /// <returns>the url path that results from substituting all relevant routeValues.</returns>
        public static string ReplaceRouteValues(string routeTemplate, Dictionary<string, object> routeValues)
        {
            // Each path segment collects in sbParam and is written out only at the next '/' or at
            // the end. Empty segments are dropped, including ones whose only parameter had no
            // value.
            var sb = new StringBuilder();
            var sbParam = new StringBuilder();

            var pos = -1;
            var paramLen = 0;
            var inParam = false;

            // Track which route parameters were used in the template
            var unusedRouteParameters = new HashSet<string>(routeValues.Keys, StringComparer.OrdinalIgnoreCase);
            var insensitiveRouteValuesDictionary = new Dictionary<string, object>(routeValues, StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < routeTemplate.Length; ++i)
            {
                var c = routeTemplate[i];
                if (inParam)
                {
                    // We're looking for the the end of the parameter
                    if (c == '}')
                    {
                        inParam = false;

                        // Found the end of the parameter, append it to the url path
                        var routeParameterName = routeTemplate.Substring(pos, paramLen);
                        paramLen = 0;

                        // check to see if it was like {*foo}
                        if (routeParameterName.StartsWith("*"))
                        {
                            routeParameterName = routeParameterName.Substring(1);
                        }

                        // A missing or null value adds nothing. For example, "pm/{id}" with no id
                        // gives "/pm".
                        if (insensitiveRouteValuesDictionary.TryGetValue(routeParameterName, out var routeValue) && routeValue != null)
                        {
                            sbParam.Append(routeValue.ToString());
                            unusedRouteParameters.Remove(routeParameterName);
                        }
                    }
                    else
                    {
                        ++paramLen;
                    }
                }
                else
                {
                    switch (c)
                    {
                        case '/':
                            if (sbParam.Length > 0)
                            {
                                sb.Append('/');
                                sb.Append(sbParam);
                                sbParam.Clear();
                            }
                            break;
                        case '{':
                            // Is this an escaped open brace?
                            if (i + 1 < routeTemplate.Length && routeTemplate[i + 1] == '{')
                            {
                                sbParam.Append(c);
                                ++i; // skip the next character
                            }
                            else
                            {
                                // This is the beginning of a parameter
                                inParam = true;
                                pos = i + 1;
                            }
                            break;
                        case '}':
                            sbParam.Append(c);
                            // Is this an escaped close brace?
                            if (i + 1 < routeTemplate.Length && routeTemplate[i + 1] == '}')
                            {
                                ++i; // skip the next character
                            }
                            break;
                        default:
                            sbParam.Append(c);
                            break;
                    }
                }
            }

            if (sbParam.Length > 0)
            {
                sb.Append('/');
                sb.Append(sbParam);
            }

            return sb.ToString();
        }
    }
}
