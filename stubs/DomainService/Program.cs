// Stand-in for the hosted mail domain's services, which are not on this network. HTTP on
// 127.0.0.1: the SOAP operations that the ManageDomain2 and ManageAddressBook clients call,
// the sign-in URL that issues tickets, and the remote PowerShell endpoint that the
// System.Management.Automation stand-in posts commands to; one store of members and contacts.
// Usage: DomainService PORT DOMAIN ADMIN PASSWORD
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

var (port, domain, admin, password) = (args[0], args[1], args[2], args[3]);
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
var tickets = new HashSet<string>();
var members = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var contacts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Domain service stand-in for {domain} on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    try { Handle(context); }
    catch (Exception e) { Console.WriteLine(e.Message); context.Response.StatusCode = 500; }
    context.Response.Close();
}

void Handle(HttpListenerContext context)
{
    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
    var form = HttpUtility.ParseQueryString(body);
    switch (context.Request.Url.AbsolutePath.ToLowerInvariant())
    {
        case "/login": // the sign-in URL: the filled login data template is posted here
            if (form["name"] != admin || form["password"] != password) { Reply(context, 403, "text/plain", "Sign-in refused: wrong name or password"); break; }
            var ticket = Guid.NewGuid().ToString("N");
            tickets.Add(ticket);
            Reply(context, 200, "text/plain", ticket);
            break;
        // Exchange's remote PowerShell speaks WS-Management SOAP. This endpoint reads plain form
        // fields instead, runs only New-Mailbox and ignores its password, name and reset
        // parameters, which the real cmdlet applies.
        case "/powershell": // remote PowerShell: Basic credentials, then a command and its parameters (none when a runspace opens)
            var authorization = context.Request.Headers["Authorization"] ?? "";
            var error = !authorization.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])) != admin + ":" + password ? "Access denied: wrong name or password"
                : form["command"] == null ? null
                : form["command"] == "New-Mailbox" ? NewMember(form["WindowsLiveID"], form["DisplayName"])
                : $"The term '{form["command"]}' is not recognized as the name of a cmdlet";
            Reply(context, error == null ? 200 : 400, "text/plain", error ?? "");
            break;
        default:
            Soap(context, XDocument.Parse(body));
            break;
    }
}

void Soap(HttpListenerContext context, XDocument request)
{
    var call = request.Root.Element(soap + "Body").Elements().First();
    string Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
    var ticket = request.Root.Element(soap + "Header")?.Descendants().FirstOrDefault(e => e.Name.LocalName is "authorizationData" or "DomainAuthData")?.Value;
    string operation = call.Name.LocalName, error = null;
    object result = null;
    if (operation == "GetLoginUrl") result = $"http://127.0.0.1:{port}/login";
    else if (operation == "GetLoginDataTemplate") result = "name=%NAME%&password=%PASSWORD%";
    else if (operation == "VerifyAuthData") result = tickets.Contains(Arg("authData") ?? "");
    else if (ticket == null || !tickets.Contains(ticket)) error = "The authorization ticket is not valid";
    else if (operation == "CreateMember") error = NewMember((string)(result = Arg("memberNameIn")), Arg("firstName") + " " + Arg("lastName"));
    else if (operation == "TestConnection") result = $"{Arg("name")}: connected to {domain}, {members.Count} members, {contacts.Count} contacts";
    else error = Contact(operation, Arg("domainName"), Arg("memberNameIn"), call.Descendants().Where(e => e.Name.LocalName == "Property")
        .ToDictionary(p => p.Elements().First(e => e.Name.LocalName == "Name").Value, p => p.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value));
    var ns = call.Name.Namespace;
    var content = error != null
        ? new XElement(soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", error), new XElement("detail"))
        : new XElement(ns + (operation + "Response"), result == null ? null : new XElement(ns + (operation + "Result"), result));
    Reply(context, error == null ? 200 : 500, "text/xml; charset=utf-8",
        new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", content)).ToString());
}

string NewMember(string name, string displayName)
{
    if (name == null || !name.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase)) return $"The member name {name} is not in the domain {domain}";
    if (!members.TryAdd(name, displayName)) return $"The member {name} already exists";
    Console.WriteLine($"mailbox created: {name} ({displayName})");
    return null;
}

string Contact(string operation, string domainName, string name, Dictionary<string, string> properties)
{
    if (!string.Equals(domainName, domain, StringComparison.OrdinalIgnoreCase)) return $"The domain {domainName} is not served here";
    if (operation == "CreateContact" && !contacts.TryAdd(name, properties)) return $"The contact {name} already exists";
    if (operation is "SetContactProperties" or "DeleteContact" && !contacts.ContainsKey(name)) return $"The contact {name} does not exist";
    if (operation == "SetContactProperties") foreach (var p in properties) contacts[name][p.Key] = p.Value;
    else if (operation == "DeleteContact") contacts.Remove(name);
    else if (operation != "CreateContact") return $"The operation {operation} is not known";
    Console.WriteLine($"{operation}: {name} {string.Join(", ", contacts.GetValueOrDefault(name) ?? new())}");
    return null;
}

static void Reply(HttpListenerContext context, int status, string type, string text)
{
    context.Response.StatusCode = status;
    context.Response.ContentType = type;
    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
}
