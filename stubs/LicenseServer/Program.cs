// Stand-in for the licence server DCRMPluginLicense.svc: answers the SOAP 1.2 (WS-Addressing) calls
// GetLicenseKey and AddPluginLicenseKey, and always refuses. It never hands out a licence key or an
// encrypted licence. Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

// Parses the request body as XML and dispatches on the local name of the first SOAP Body element.
// The JSON answer becomes the text of Response and Result elements named after the operation,
// RelatesTo echoes the request's MessageID, and any other operation gets HTTP 400.
XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
XNamespace addressing = "http://www.w3.org/2005/08/addressing";
XNamespace tempuri = "http://tempuri.org/";
const string Product = "dynamiccrm-all-in-one-calendar";

WebApplication app = WebApplication.Create(args);
app.MapPost("/DCRMPluginLicense.svc", async (HttpRequest request) =>
{
    XDocument envelope = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    XElement call = envelope.Root.Element(soap + "Body").Elements().First();
    string operation = call.Name.LocalName;
    string answer;
    if (operation == "GetLicenseKey")
    {
        answer = JsonSerializer.Serialize(new
        {
            IsSuccess = false, IsActive = false, IsTrial = false, LicenseKey = (string)null, EncryptedData = (string)null,
            SKU = (string)call.Element(tempuri + "sku"), Domain = (string)call.Element(tempuri + "domain"), ExpiryDate = (string)null,
            LicenseStatus = "Trial-Refused", Message = "No trial licence is granted to this organization", allowed_user_count = 0
        });
    }
    else if (operation == "AddPluginLicenseKey")
    {
        answer = JsonSerializer.Serialize(new
        {
            IsSuccess = false, IsActive = false, IsTrial = false, LicenseKey = (string)null, EncryptedData = (string)null,
            SKU = Product, Domain = (string)null, ExpiryDate = (string)null,
            LicenseStatus = "License-Refused", Message = "The licence key is not accepted", allowed_user_count = 0
        });
    }
    else
    {
        return Results.BadRequest();
    }

    XDocument reply = new XDocument(
        new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", soap),
            new XAttribute(XNamespace.Xmlns + "a", addressing),
            new XElement(soap + "Header",
                new XElement(addressing + "Action", new XAttribute(soap + "mustUnderstand", "1"),
                    "http://tempuri.org/DCRMPluginLicenseIService/" + operation + "Response"),
                new XElement(addressing + "RelatesTo", (string)envelope.Root.Element(soap + "Header")?.Element(addressing + "MessageID"))),
            new XElement(soap + "Body",
                new XElement(tempuri + operation + "Response",
                    new XElement(tempuri + operation + "Result", answer)))));
    return Results.Text(reply.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
});
app.Run();
