/*
 * Gives the tests one running site and one HTTP client per visitor. SiteFixture starts the site
 * only if nothing answers yet. SiteCollection has xUnit build that fixture before the first "site"
 * test and dispose of it after the last. Browser blocks on each HttpClient call and hands handler
 * errors back as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace IxteLin.Tests
{
    // Starts the site and the stand-ins with the README's command (run.sh --reset) on a fresh database,
    // unless a site already answers on 127.0.0.1:8080, and stops what it started at the end.
    public class SiteFixture : IDisposable
    {
        public const string Address = "http://127.0.0.1:8080";
        public const string ConnectionString = "Data Source=127.0.0.1,1433;Initial Catalog=Shop;User ID=shop;Password=shop;Pooling=false";
        /// <summary>
        /// Five directories above the test assembly's folder; run.sh and the stub log are looked up
        /// under it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private readonly Process _run;

        public SiteFixture()
        {
            if (Answers()) return;
            _run = Process.Start(new ProcessStartInfo("bash", "run.sh --reset")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Stderr is read in the background and dropped, so a full pipe cannot stall the script
            // while stdout is read below.
            _run.ErrorDataReceived += (s, e) => { };
            _run.BeginErrorReadLine();
            string line;
            // Reads until the script prints a line starting with "ready:"; if the output ends
            // first, line is left null.
            while ((line = _run.StandardOutput.ReadLine()) != null && !line.StartsWith("ready:")) { }
            if (line == null) throw new Exception("run.sh stopped before the site was ready");
            // After that it polls once a second, up to 120 tries, until the site answers; the
            // tests start either way.
            for (var i = 0; i < 120 && !Answers(); i++) System.Threading.Thread.Sleep(1000);
        }

        private static bool Answers()
        {
            try
            {
                // Any status below 502 counts as up, even 404 or 500. A 502 or above, a timeout or
                // a refused connection counts as not up yet.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
                    return (int)client.GetAsync(Address + "/Home/Terms").Result.StatusCode < 502;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (_run == null) return;
            // Sends SIGTERM to the bash process running run.sh, then waits up to 30 seconds for it
            // to end.
            Process.Start("kill", "-TERM " + _run.Id).WaitForExit();
            _run.WaitForExit(30000);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    // One visitor of the site: keeps its cookies (session, User/Pass) between requests.
    public class Browser
    {
        private readonly HttpClient _client;
        public CookieContainer Cookies { get; } = new CookieContainer();

        public Browser()
        {
            // Redirects are not followed, so Page fails on a redirect instead of reading the page
            // it points to.
            _client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false })
            { BaseAddress = new Uri(SiteFixture.Address), Timeout = TimeSpan.FromSeconds(120) };
        }

        public HttpResponseMessage Get(string path)
        {
            return _client.GetAsync(path).Result;
        }

        public string Page(string path)
        {
            var response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        // Posts a form to a handler: the JSON text it answers, or its error message as "ERROR:<message>".
        public string Post(string path, params string[] nameValues)
        {
            var form = new List<KeyValuePair<string, string>>();
            // nameValues alternates name and value; an odd count throws IndexOutOfRangeException
            // at the last name.
            for (var i = 0; i < nameValues.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            var response = _client.PostAsync(path, new FormUrlEncodedContent(form)).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            if (response.IsSuccessStatusCode) return body;
            // Takes the text of the exception page's exceptionMessage heading; if there is none,
            // the whole body follows the prefix.
            var message = Regex.Match(body, "<h2 class=\"exceptionMessage\">([\\s\\S]*?)</h2>");
            return "ERROR:" + WebUtility.HtmlDecode(message.Success ? message.Groups[1].Value.Trim() : body);
        }
    }
}
