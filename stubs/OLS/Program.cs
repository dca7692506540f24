// Stand-in for the software service (OLS), which can't be had here. It serves, on localhost over
// http (80) and https (443), what the checker and the bootstrapper ask of it, for the launcher file
// named first on the command line; the certificate and its key follow.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Shared;

var launcherFile = new FileInfo(args[0]);
var launcherHash = FileUtil.ComputeFileHash(launcherFile.FullName);
var zipStream = new MemoryStream();
using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
    archive.CreateEntryFromFile(launcherFile.FullName, "fenvitixLauncher.exe");
var zipBytes = zipStream.ToArray();
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(80);
    kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

// Any path may stand before /Services and /OLS, as softwareServiceUrl may carry one.
app.Run(async context =>
{
    var path = context.Request.Path.Value ?? string.Empty;
    if (path.EndsWith("/Services/OLS.asmx", StringComparison.OrdinalIgnoreCase))
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            await context.Response.WriteAsync("OLS stand-in: post SOAP requests here.");
            return;
        }

        var requestDocument = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        var action = (string)requestDocument.Root?.Element(soap + "Body")?.Element("Request")?.Attribute("action");
        XElement content;
        if (action == "GET_SOFTWARE_AUTO_UPDATE_INFO")
            content = new XElement("Response",
                                   new XElement("response",
                                                new XElement("autoUpdater",
                                                             new XAttribute("sizeInBytes", launcherFile.Length),
                                                             new XAttribute("hash", launcherHash))));
        else
        {
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            content = new XElement(soap + "Fault",
                                   new XElement("faultcode", "soap:Client"),
                                   new XElement("faultstring", string.Format("Unknown action: '{0}'.", action)));
        }

        context.Response.ContentType = "text/xml; charset=utf-8";
        var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", content));
        await context.Response.WriteAsync(envelope.ToString(SaveOptions.DisableFormatting));
        return;
    }

    // The same zip archive is served as {hash}.zip and {hash}.dat.
    var resourceName = Path.GetFileName(path);
    if (path.Contains("/OLS/Resources/", StringComparison.OrdinalIgnoreCase) &&
        ((resourceName == launcherHash + ".zip") || (resourceName == launcherHash + ".dat")))
    {
        context.Response.ContentType = "application/octet-stream";
        await context.Response.Body.WriteAsync(zipBytes);
        return;
    }

    context.Response.StatusCode = StatusCodes.Status404NotFound;
});

app.Run();
