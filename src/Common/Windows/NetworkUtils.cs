/*
 * Checks whether the web can be reached and turns a WebException into a message for the user.
 * IsWebAccessible sends one request and counts any answer as reachable, even an HTTP error.
 * CreateNetworkFailureMessage picks its text by the exception's Status, adds the server's status
 * code for protocol errors, and falls back on _ConnectionError.
 */
using System;
using System.Net;

namespace Torvonix.Common.Windows
{
    public static class NetworkUtils
    {
        /// <summary>
        /// Public, and also appended to the ConnectFailure text and the default message below.
        /// </summary>
        public const String _ConnectionError = "Unable to connect to the internet. Please check your network connection and try again.";
        private const String _TestAddress = "http://www.example.com/";

        /// <summary>
        /// Whether a request to the web (address, or a default one when null) gets an answer,
        /// through the default proxy or without any proxy as useDefaultProxy says.
        /// </summary>
        public static bool IsWebAccessible(bool useDefaultProxy, String address)
        {
            // Create and the cast run outside the try, so a malformed address, or one whose scheme
            // does not yield an HttpWebRequest, throws instead of returning false.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address ?? _TestAddress);
            // A null proxy sends the request straight to the server.
            request.Proxy = useDefaultProxy ? WebRequest.DefaultWebProxy : null;
            try
            {
                // The response is disposed at once, since only getting one matters.
                using (WebResponse response = request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                // An HTTP error still means the web answered.
                return ex.Status == WebExceptionStatus.ProtocolError;
            }
        }

        public static String CreateNetworkFailureMessage(WebException exception)
        {
            // exception must not be null. Example: a ProtocolError carrying 407 gives the
            // proxy-authentication text, while 404 with the description Not Found gives "The
            // server answered with an error: 404 (Not Found)."
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return "The server's name could not be resolved. Please check your network connection.";
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return "The proxy server's name could not be resolved. Please check your proxy settings.";
                case WebExceptionStatus.ConnectFailure:
                    return "The server could not be reached. " + _ConnectionError;
                case WebExceptionStatus.Timeout:
                    return "The server did not answer in time. Please try again later.";
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    if (response == null)
                        return exception.Message;
                    if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        return "The proxy server requires authentication. Please check your proxy settings.";
                    return String.Format("The server answered with an error: {0} ({1}).", (int)response.StatusCode, response.StatusDescription);
                default:
                    return String.Format("{0} ({1})", _ConnectionError, exception.Message);
            }
        }
    }
}
