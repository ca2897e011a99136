/*
 * Leecher parser for plain web pages: downloads the page and collects every "ip:port" in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;

using BrireNex.SSCCore.Classes;
using BrireNex.SSCCore.LeecherParsersBase;
using BrireNex.SSCCore.Types;

namespace BrireNex.SSCCore.LeecherParsers
{
    public class PlainPageParser : ILeecherParserBase
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static readonly Regex ipPort = new Regex(@"\b(\d{1,3}(?:\.\d{1,3}){3}):(\d{1,5})\b");

        public String GetParserName()
        {
            return "Plain web page";
        }

        public String GetParserUid()
        {
            return "plain-page";
        }

        public String GetParserDescription()
        {
            return "Downloads the page and takes every ip:port written in it.";
        }

        public Boolean IsHandler(String url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Starts the work on a background thread and returns; the steps go to message, the end to
        /// success (URL, count, "ip:port" list) or fail (URL). A page without proxies fails.
        /// </summary>
        public void Parse(String url, Action<LeecherParseCallbackArgs> success, Action<LeecherParseCallbackArgs> fail, Action<LeecherMessageCallbackArgs> message)
        {
            Action<CoreSettings.LeecherStatus> step = s => message(new LeecherMessageCallbackArgs { sender = this, Message = s, CurrentUrl = url });
            var failed = new LeecherParseCallbackArgs { Url = url, Count = 0, ProxiesList = new List<string>() };

            url.PushToThread(o =>
            {
                string page;
                step(CoreSettings.LeecherStatus.CONNECT_TRY);
                try
                {
                    using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                    {
                        step(CoreSettings.LeecherStatus.CONNECT_SUCCESS);
                        step(CoreSettings.LeecherStatus.DOWNLOAD_TRY);
                        try
                        {
                            page = response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
                        }
                        catch (Exception)
                        {
                            step(CoreSettings.LeecherStatus.DOWNLOAD_FAIL);
                            fail(failed);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    step(CoreSettings.LeecherStatus.CONNECT_FAIL);
                    fail(failed);
                    return;
                }
                step(CoreSettings.LeecherStatus.DOWNLOAD_SUCCESS);

                step(CoreSettings.LeecherStatus.PARSE_TRY);
                List<string> proxies = ipPort.Matches(page).Cast<Match>()
                    .Where(m => IsProxy(m.Groups[1].Value, m.Groups[2].Value))
                    .Select(m => m.Value).Distinct().ToList();
                if (proxies.Count == 0)
                {
                    step(CoreSettings.LeecherStatus.PARSE_FAIL);
                    fail(failed);
                    return;
                }
                step(CoreSettings.LeecherStatus.PARSE_SUCCESS);
                success(new LeecherParseCallbackArgs { Url = url, Count = proxies.Count, ProxiesList = proxies });
            });
        }

        static bool IsProxy(string ip, string port)
        {
            IPAddress address;
            int n = int.Parse(port);
            return IPAddress.TryParse(ip, out address) && n > 0 && n < 65536;
        }

        public Action<String> GetShowSettingsDelegate()
        {
            return ShowSettings;
        }

        /// <summary>
        /// This parser has no settings: it shows its name and description for the site.
        /// </summary>
        void ShowSettings(String url)
        {
            System.Windows.MessageBox.Show(GetParserDescription() + Environment.NewLine + url, GetParserName());
        }
    }
}
