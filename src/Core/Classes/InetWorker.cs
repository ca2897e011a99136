/*
 * One HTTP query to the service on a background thread: GET with the query in the URL or POST with
 * it as a form body, HTTP/1.1 with Connection: close. Each line of the answer's body goes to the
 * line callback, then the success callback runs; any error (or AbortQuery) runs the failure
 * callback with its text instead. Exactly one of the two ends every query.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace BrireNex.Core.Classes
{
    public class InetWorker
    {
        public enum HTTP_QUERY_TYPE
        {
            HTTP_QUERY_GET,
            HTTP_QUERY_POST
        }

        const int QUERY_TIMEOUT_MS = 30000;

        Action<object> onSuccess;
        Action<string, object> onFailure;
        Action<string, object> onLineReaded;
        object userData;

        volatile bool bIsAborted;
        TcpClient client;

        public InetWorker(Action<object> OnSuccess, Action<string, object> OnFailure, Action<string, object> OnLineReaded, object UserData)
        {
            onSuccess = OnSuccess;
            onFailure = OnFailure;
            onLineReaded = OnLineReaded;
            userData = UserData;
        }

        /// <summary>
        /// domain is "host:port" (port 80 when missing) to connect to; host is the Host header.
        /// Example: GET of "/dnbl/own" with "1.2.3.4" asks "/dnbl/own?1.2.3.4".
        /// </summary>
        public void HttpQuery(string domain, string host, string path, string query, HTTP_QUERY_TYPE type)
        {
            StringBuilder request = new StringBuilder();
            byte[] body = Encoding.UTF8.GetBytes(type == HTTP_QUERY_TYPE.HTTP_QUERY_POST ? query ?? string.Empty : string.Empty);

            if (type == HTTP_QUERY_TYPE.HTTP_QUERY_GET)
                request.Append("GET ").Append(path).Append(string.IsNullOrEmpty(query) ? string.Empty : "?" + query);
            else
                request.Append("POST ").Append(path);

            request.Append(" HTTP/1.1\r\nHost: ").Append(host)
                   .Append("\r\nUser-Agent: ").Append(CommonStorage.GetAppUserAgent())
                   .Append("\r\nConnection: close\r\n");

            if (type == HTTP_QUERY_TYPE.HTTP_QUERY_POST)
                request.Append("Content-Type: application/x-www-form-urlencoded\r\nContent-Length: ").Append(body.Length).Append("\r\n");

            request.Append("\r\n");

            byte[] head = Encoding.ASCII.GetBytes(request.ToString());
            byte[] data = new byte[head.Length + body.Length];
            Buffer.BlockCopy(head, 0, data, 0, head.Length);
            Buffer.BlockCopy(body, 0, data, head.Length, body.Length);

            data.PushToThread(o => QueryThread(domain, (byte[])o));
        }

        public void AbortQuery()
        {
            bIsAborted = true;
            TcpClient c = client;
            if (c != null) c.Close();
        }

        void QueryThread(string domain, byte[] request)
        {
            try
            {
                int nColon = domain.LastIndexOf(':');
                string sHost = nColon < 0 ? domain : domain.Substring(0, nColon);
                int nPort = nColon < 0 ? 80 : int.Parse(domain.Substring(nColon + 1));

                client = new TcpClient();
                client.ReceiveTimeout = client.SendTimeout = QUERY_TIMEOUT_MS;
                if (bIsAborted) throw new Exception("Query aborted.");
                client.Connect(sHost, nPort);

                MemoryStream answer = new MemoryStream();
                using (NetworkStream stream = client.GetStream())
                {
                    stream.Write(request, 0, request.Length);
                    stream.CopyTo(answer);
                }
                client.Close();

                // One char a byte for the parser, then the body back to bytes and to UTF-8 text.
                HttpParser http = new HttpParser(Encoding.Latin1.GetString(answer.ToArray()));
                if (http.nResponseCode != HttpParser.HTTP_RESPONSE_CODE.HTTP_OK)
                    throw new Exception("Service answered: {0} {1}".FormatFor((int)http.nResponseCode, http.sResponseDescription));

                string sBody = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(http.sContentData));
                using (StringReader reader = new StringReader(sBody))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (bIsAborted) throw new Exception("Query aborted.");
                        onLineReaded(line, userData);
                    }
                }
            }
            catch (Exception ex)
            {
                if (client != null) client.Close();
                onFailure(bIsAborted ? "Query aborted." : ex.Message, userData);
                return;
            }

            onSuccess(userData);
        }
    }
}
