using System;
using System.Net;

namespace ZalriTix_Library.Errors
{
    /// <summary>
    /// Wraps the WebException of an API call and classifies it for laravelService and the
    /// failure flags of the httpsService classes. The rule, by HTTP status:
    /// 401 (token expired or unknown) gives "Logout", a permanent failure: the user signs in again.
    /// 403 gives "Stop", a permanent failure: uploads stop until someone looks.
    /// No response (server down, timeout), 408, 429 and 5xx give "Pause", a temporary failure:
    /// the item is retried by the retry pass.
    /// Any other status (400, 404, 409, 422 …) gives "Error": only this item failed, and neither
    /// flag is set (getEntryNode, for one, expects a 404 for an unknown patient).
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(WebException ex) : base(ex.Message, ex)
        {
            var response = ex.Response as HttpWebResponse;
            Status = response == null ? 0 : (int)response.StatusCode;

            if (Status == 401)
            {
                ErrorAction = "Logout";
                PermanentFailureOccurred = true;
            }
            else if (Status == 403)
            {
                ErrorAction = "Stop";
                PermanentFailureOccurred = true;
            }
            else if (Status == 0 || Status == 408 || Status == 429 || Status >= 500)
            {
                ErrorAction = "Pause";
                TemporaryFailureOccurred = true;
            }
            else
            {
                ErrorAction = "Error";
            }
        }

        /// <summary>
        /// HTTP status code of the response, 0 when none arrived.
        /// </summary>
        public int Status { get; }

        public string ErrorAction { get; }

        public bool PermanentFailureOccurred { get; }

        public bool TemporaryFailureOccurred { get; }

        public DateTime OccurrenceDateTime { get; } = DateTime.Now;
    }
}
