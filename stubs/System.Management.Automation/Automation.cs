// Stand-in for Windows PowerShell's System.Management.Automation, which does not run on Mono.
// Only the members that PowerShellWrapper calls: the runspace sends the credentials and each
// command with its parameters over HTTP to the endpoint URI it was given, and a refusal comes
// back as an error record (or, on Open, as an exception), as the wrapper reports it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password) { UserName = userName; Password = new NetworkCredential(string.Empty, password).Password; }
        internal string UserName, Password;
    }

    public class ErrorRecord
    {
        private readonly string message;
        internal ErrorRecord(string message) { this.message = message; }
        public override string ToString() { return message; }
    }

    public sealed class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<KeyValuePair<string, object>> command = new List<KeyValuePair<string, object>>();
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public static PowerShell Create() { return new PowerShell(); }
        public PowerShell AddCommand(string cmdlet) { return AddParameter("command", cmdlet); }
        public PowerShell AddParameter(string name, object value) { command.Add(new KeyValuePair<string, object>(name, value)); return this; }

        public void Invoke()
        {
            string error = Runspace.Send(command.Select(p => new KeyValuePair<string, string>(p.Key,
                p.Value is SecureString s ? new NetworkCredential(string.Empty, s).Password : Convert.ToString(p.Value))));
            if (error != null) Streams.Error.Add(new ErrorRecord(error));
        }

        /// <summary>
        /// Empty here, unlike the real PowerShell.Dispose, which releases the pipeline and its
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism { Default, Basic }

    public abstract class RunspaceConnectionInfo
    {
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        /// <summary>
        /// The shell URI is ignored here, whereas the real WSManConnectionInfo uses it to select
        /// the session configuration on the server.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential) { ConnectionUri = uri; Credential = credential; }
        internal Uri ConnectionUri;
        internal PSCredential Credential;
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) { return new Runspace((WSManConnectionInfo)connectionInfo); }
    }

    public sealed class Runspace
    {
        private readonly WSManConnectionInfo info;
        internal Runspace(WSManConnectionInfo info) { this.info = info; }

        public void Open()
        {
            string error = Send(new KeyValuePair<string, string>[0]);
            if (error != null) throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Empty here, while the real Runspace.Close ends the remote session on the server.
        /// </summary>
        public void Close() { }

        // POSTs the command as a form; returns null when accepted, else the refusal's text
        internal string Send(IEnumerable<KeyValuePair<string, string>> fields)
        {
            string body = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? string.Empty)));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(info.ConnectionUri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            if (info.AuthenticationMechanism == AuthenticationMechanism.Basic)
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(info.Credential.UserName + ":" + info.Credential.Password));
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            try
            {
                using (WebResponse response = request.GetResponse()) return null;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) return reader.ReadToEnd();
            }
        }
    }
}
