// A stand-in for the license server, which cannot be reached here. It answers POST /swapi/verify on
// 127.0.0.1 at the port given as its argument, and ALWAYS refuses: it never answers "ok": true.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServerStub
{
    /// <summary>
    /// Runs an endless loop on a loopback HttpListener: anything other than POST /swapi/verify gets
    /// an empty 404, and a verify request has its URL-encoded form read so its three fields can be
    /// echoed in the JSON refusal message.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"License server stand-in: http://127.0.0.1:{args[0]}/swapi/verify");

            while (true)
            {
                var context = listener.GetContext();
                using (var response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/swapi/verify")
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    var form = ReadForm(context.Request);
                    form.TryGetValue("program_code", out var programCode);
                    form.TryGetValue("hwid", out var hwid);
                    form.TryGetValue("license_key", out var licenseKey);

                    string json = JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["status"] = "invalid",
                        ["message"] = $"License key '{licenseKey}' is not valid for '{programCode}' on HWID '{hwid}'.",
                    });
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// Reads an application/x-www-form-urlencoded body, as LicenseApiClient posts it.
        /// </summary>
        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
            }
            return form;
        }
    }
}
