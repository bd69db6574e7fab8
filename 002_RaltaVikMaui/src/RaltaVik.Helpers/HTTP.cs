/*
 * Sends POST requests with HttpWebRequest and reads response bodies as text.
 */
using System.IO;
using System.Net;
using System.Text;

namespace RaltaVik.Helpers;

public static class HTTP
{
    // HttpWebRequest semantics on purpose: API.cs reads Set-Cookie from the response and catches WebException on 401.
    public static HttpWebResponse Post(string url, string contentType, WebHeaderCollection headers, CookieContainer cookies, byte[] body)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        if (headers != null)
            foreach (string key in headers.AllKeys)
                request.Headers[key] = headers[key];
        request.ContentType = contentType;
        // With a null container, the request neither sends nor stores cookies.
        request.CookieContainer = cookies;
        request.ContentLength = body.Length;
        using (Stream stream = request.GetRequestStream())
            stream.Write(body, 0, body.Length);
        // An error status such as 401 makes GetResponse throw WebException instead of returning.
        return (HttpWebResponse)request.GetResponse();
    }

    /// <summary>
    /// The string body is sent as its UTF-8 bytes.
    /// </summary>
    public static HttpWebResponse Post(string url, string contentType, WebHeaderCollection headers, CookieContainer cookies, string body)
        => Post(url, contentType, headers, cookies, Encoding.UTF8.GetBytes(body));

    public static HttpWebResponse Post(string url, string contentType, WebHeaderCollection headers, string body)
        => Post(url, contentType, headers, null, body);

    public static string GetBody(HttpWebResponse response)
    {
        // Disposes the response after reading it, so the caller must not use it afterwards.
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return reader.ReadToEnd();
    }
}
