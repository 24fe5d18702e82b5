// Stand-in for the activation (license) server, which cannot be had: a small HTTP program that
// answers every activation request with a refusal, in the XML shape the program reads.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        /// <summary>Serves until stopped; the one argument is the URL prefix to listen on.</summary>
        public static void Main(string[] args)
        {
            var listener = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/activate/");
            Console.WriteLine("Refusing activations at " + string.Join(" ", listener.Prefixes));
            while (listener.IsListening) Answer(listener.GetContext());
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }

        public static void Answer(HttpListenerContext context)
        {
            string request;
            using (var reader = new StreamReader(context.Request.InputStream)) request = reader.ReadToEnd();
            var activationId = "";
            foreach (var pair in request.Split('&'))
            {
                var parts = pair.Split('=');
                if (parts[0] == "ActivationId" && parts.Length > 1) activationId = WebUtility.UrlDecode(parts[1]);
            }
            var body = Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><ActivationResult><Succeeded>false</Succeeded>" +
                "<ErrorMsg>" + SecurityElement.Escape("The activation code '" + activationId + "' is not valid on this server.") + "</ErrorMsg>" +
                "<Mode>Normal</Mode></ActivationResult>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
