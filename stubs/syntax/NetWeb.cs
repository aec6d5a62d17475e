// Stand-in for the web part of the maker's utility library syntax (syntax.Net.Web), which can't be had:
// the web client's result details that the engine reads, and a stand-in for the Bitly URL shortening service.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace syntax.Net.Web
{
    public interface IWebClientResultDetail
    {
        WebClientRequest Request { get; }
        WebClientResponse Response { get; }
        IWebClientResultErrorLog ErrorLog { get; }
    }

    public interface IWebClientResultErrorLog
    {
        int Retries { get; }
        IEnumerable<IWebClientResultError> Errors { get; }
    }

    public interface IWebClientResultError
    {
        int Try { get; }
        WebClientRequest Request { get; }
        WebClientResponse Response { get; }
        WebClientException Exception { get; }
    }

    public class WebClientRequest
    {
        public string Method { get; set; }
        public Uri RequestUri { get; set; }
        public string ContentType { get; set; }
        public long ContentLength { get; set; }
        public string Content { get; set; }
        public bool IsContentXml { get; set; }
        public string LocalIpAddress { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class WebClientResponse
    {
        public int StatusCode { get; set; }
        public string Content { get; set; }
        public bool IsContentXml { get; set; }
        public long ContentLength { get; set; }
    }

    public class WebClientException : Exception
    {
        public WebClientException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// Stand-in for the Bitly URL shortening service, which can't be reached from here: it shortens on this machine,
    /// the same URL always to the same short link, and refuses a call without an access token as Bitly does.
    /// </summary>
    public static class Bitly
    {
        public static string shortenUrl(string url, string accessToken)
        {
            if (String.IsNullOrEmpty(accessToken))
            {
                throw new UnauthorizedAccessException("Bitly: no access token");
            }
            string code = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Replace('+', '-').Replace('/', '_');
            return "https://bit.ly/" + code.Substring(0, 7);
        }
    }
}
