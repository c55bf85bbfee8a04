// Stand-in for the financial planning server (replacement, in process): the part of the server that the add-in
// reaches over HTTP itself. A small HttpListener on 127.0.0.1 at the port of the connection settings, started on
// demand (logon with host 127.0.0.1/localhost and a port, or startHttpEndpoint(port)). It answers:
//   GET  /SASStoredProcess/do?saspfs_sessionid={ticket}&_program=.../getUserId  -> <USERS><USER id="{user}"/></USERS>
//   PUT, GET, HEAD, DELETE, MKCOL /dav/{path}/{name}.{type}  (content store; also contentExists/deleteContent)
//   GET  /actions/{name}?cube={code}&{DIM}={MEMBER}...  (the result page of a custom action)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace Com.Sas.Ses.OfficeIntegration.Service
{
    public sealed partial class FMServer
    {
        private HttpListener _listener;
        private Thread _httpThread;

        /// <summary>http://127.0.0.1:{port} while the endpoint runs, else null.</summary>
        public string baseUrl { get; private set; }

        /// <summary>Starts the HTTP endpoint on 127.0.0.1:port (no-op when it already runs on that port).</summary>
        public void startHttpEndpoint(int port)
        {
            lock (sync)
            {
                string url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
                if (_listener != null)
                {
                    if (baseUrl == url)
                    {
                        return;
                    }
                    stopHttpEndpoint();
                }
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(url + "/");
                listener.Start();
                _listener = listener;
                baseUrl = url;
                _httpThread = new Thread(() => serve(listener)) { IsBackground = true, Name = "FMServer HTTP" };
                _httpThread.Start();
            }
        }

        public void stopHttpEndpoint()
        {
            lock (sync)
            {
                if (_listener == null)
                {
                    return;
                }
                try
                {
                    _listener.Stop();
                    _listener.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                _listener = null;
                baseUrl = null;
            }
        }

        /// <summary>The key of a content item: "path/name.type" (path without leading/trailing '/'; no second ".type"
        /// when the name has it). The DAV URL /dav/{key} names the same item.</summary>
        public static string contentKey(string path, string name, string type)
        {
            string p = (path ?? "").Replace('\\', '/').Trim('/');
            string file = string.IsNullOrEmpty(type) || (name ?? "").EndsWith("." + type, StringComparison.OrdinalIgnoreCase) ? name : name + "." + type;
            return p.Length == 0 ? file : p + "/" + file;
        }

        /// <summary>The DAV URL of a content item (null while the endpoint does not run).</summary>
        public string davUrl(string path, string name, string type)
        {
            if (baseUrl == null)
            {
                return null;
            }
            return baseUrl + "/dav/" + string.Join("/", contentKey(path, name, type).Split('/').Select(Uri.EscapeDataString));
        }

        private void serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    answer(ctx);
                }
                catch (Exception e)
                {
                    try
                    {
                        reply(ctx.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            if (path.StartsWith("/SASStoredProcess/do", StringComparison.OrdinalIgnoreCase))
            {
                string program = req.QueryString["_program"] ?? "";
                FMServerSession s = findSession(req.QueryString["saspfs_sessionid"]);
                if (!program.EndsWith("/getUserId", StringComparison.OrdinalIgnoreCase))
                {
                    reply(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("No stored process " + program));
                }
                else if (s == null)
                {
                    reply(ctx.Response, 403, "text/plain", Encoding.UTF8.GetBytes("No session"));
                }
                else
                {
                    string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><USERS><USER id=\"" + SecurityElement.Escape(s.userId)
                        + "\" name=\"" + SecurityElement.Escape(s.displayName) + "\"/></USERS>";
                    reply(ctx.Response, 200, "text/xml", Encoding.UTF8.GetBytes(xml));
                }
                return;
            }
            if (path.StartsWith("/dav/", StringComparison.OrdinalIgnoreCase))
            {
                dav(ctx, path.Substring("/dav/".Length).Trim('/'));
                return;
            }
            if (path.StartsWith("/actions/", StringComparison.OrdinalIgnoreCase))
            {
                action(ctx, path.Substring("/actions/".Length));
                return;
            }
            reply(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        private void dav(HttpListenerContext ctx, string key)
        {
            HttpListenerRequest req = ctx.Request;
            byte[] data;
            switch (req.HttpMethod)
            {
                // PUT stores the body under any key, with no parent collection needed. A WebDAV
                // server instead answers 409 Conflict when the collection that should hold the
                // resource does not exist. Here every key keeps its slashes in one flat store, so
                // an item under a path can be put without first making its folders.
                case "PUT":
                    using (MemoryStream ms = new MemoryStream())
                    {
                        req.InputStream.CopyTo(ms);
                        bool existed;
                        lock (sync)
                        {
                            existed = content.ContainsKey(key);
                            content[key] = ms.ToArray();
                        }
                        reply(ctx.Response, existed ? 204 : 201, null, null);
                    }
                    return;
                case "GET":
                case "HEAD":
                    lock (sync)
                    {
                        content.TryGetValue(key, out data);
                    }
                    if (data == null)
                    {
                        reply(ctx.Response, 404, null, null);
                    }
                    else
                    {
                        reply(ctx.Response, 200, "application/octet-stream", req.HttpMethod == "GET" ? data : null);
                    }
                    return;
                case "DELETE":
                    bool removed;
                    lock (sync)
                    {
                        removed = content.Remove(key);
                    }
                    reply(ctx.Response, removed ? 204 : 404, null, null);
                    return;
                case "MKCOL":
                    // MKCOL answers 201 Created but makes nothing, and it gives the same answer
                    // when the collection already exists. A WebDAV server creates the collection
                    // and answers 405 Method Not Allowed for one that exists. Because keys are
                    // flat, no later request here depends on a collection having been made.
                    reply(ctx.Response, 201, null, null);
                    return;
                default:
                    reply(ctx.Response, 405, null, null);
                    return;
            }
        }

        /// <summary>The result page of a custom action: the action and the crossing with its value.</summary>
        private void action(HttpListenerContext ctx, string name)
        {
            HttpListenerRequest req = ctx.Request;
            StringBuilder html = new StringBuilder();
            lock (sync)
            {
                Com.Sas.Ses.OfficeIntegration.Model.FMExcelService.CustomActionDTO a = formSets.SelectMany(f => f.actions).FirstOrDefault(x => x.name == name);
                CubeRec c = cubes.FirstOrDefault(x => string.Equals(x.code, req.QueryString["cube"], StringComparison.OrdinalIgnoreCase));
                if (a == null || c == null && req.QueryString["cube"] != null)
                {
                    reply(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("No action " + name + " or model"));
                    return;
                }
                List<int> dimIds = new List<int>(), memberIds = new List<int>();
                html.Append("<html><body><h1>").Append(SecurityElement.Escape(a.name)).Append("</h1><p>")
                    .Append(SecurityElement.Escape(a.desc)).Append("</p><table>");
                foreach (DimRec d in c == null ? new List<DimRec>() : c.dims)   // a label's action has no crossing
                {
                    MemberRec m;
                    string code = req.QueryString[d.code];
                    if (code != null && d.byCode.TryGetValue(code, out m))
                    {
                        dimIds.Add(d.id);
                        memberIds.Add(m.id);
                        html.Append("<tr><td>").Append(SecurityElement.Escape(d.name)).Append("</td><td>")
                            .Append(SecurityElement.Escape(m.code)).Append("</td><td>").Append(SecurityElement.Escape(m.name)).Append("</td></tr>");
                    }
                }
                int[] at = c == null ? null : align(c, dimIds.ToArray(), memberIds.ToArray(), false);
                double v = at == null ? double.NaN : valueOf(c, at, c.dims.Select(d => d.defaultHierarchy).ToArray());
                html.Append("</table><p>Value: ").Append(double.IsNaN(v) ? "no data" : v.ToString("R", CultureInfo.InvariantCulture))
                    .Append("</p></body></html>");
            }
            reply(ctx.Response, 200, "text/html", Encoding.UTF8.GetBytes(html.ToString()));
        }

        private static void reply(HttpListenerResponse resp, int status, string contentType, byte[] body)
        {
            resp.StatusCode = status;
            if (contentType != null)
            {
                resp.ContentType = contentType;
            }
            if (body != null)
            {
                resp.ContentLength64 = body.Length;
                resp.OutputStream.Write(body, 0, body.Length);
            }
            resp.OutputStream.Close();
            resp.Close();
        }
    }
}
