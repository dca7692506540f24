// Stand-in for the software service's client library (AdviserConnect.Illustrator.OLSClient), which
// can't be had here: only the members that the bootstrapper calls, posting real SOAP 1.1 requests.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AdviserConnect.Illustrator.OLSClient
{
    public static class ServicePointUtil
    {
        public static void EnsureAllSecurityProtocols()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
    }

    public class SoapRequest
    {
        public string Action { get; set; }

        public XElement Data { get; set; }
    }

    public class SoapResponse
    {
        public XElement Data { get; set; }
    }

    public class SoapClient
    {
        private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string url;

        public SoapClient(string url)
        {
            this.url = url;
        }

        public SoapResponse SendRequest(SoapRequest request)
        {
            var envelope = new XElement(SoapNamespace + "Envelope",
                                        new XElement(SoapNamespace + "Body",
                                                     new XElement("Request", new XAttribute("action", request.Action), request.Data)));
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));

            var webRequest = WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=utf-8";
            webRequest.Headers.Add("SOAPAction", string.Format("\"{0}\"", request.Action));
            using (var requestStream = webRequest.GetRequestStream())
                requestStream.Write(bytes, 0, bytes.Length);

            XDocument responseDocument;
            try
            {
                using (var response = webRequest.GetResponse())
                using (var responseStream = response.GetResponseStream())
                    responseDocument = XDocument.Load(responseStream);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                throw new Exception(ReadFaultString(ex.Response) ?? ex.Message, ex);
            }

            // The answer stays in its document, so that XPath from the root reaches it.
            var data = responseDocument.Root.Element(SoapNamespace + "Body").Element("Response").Elements().First();
            return new SoapResponse { Data = data };
        }

        // A SOAP fault comes with an HTTP error status; its faultstring tells why.
        private static string ReadFaultString(WebResponse response)
        {
            try
            {
                using (response)
                using (var responseStream = response.GetResponseStream())
                    return (string)XDocument.Load(responseStream).Descendants("faultstring").FirstOrDefault();
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
