using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Nortavex.Startup.WebAppService
{
    /// <summary>
    /// SOAP 1.1 client proxy of the portal's web service io.asmx.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "BW2WebAppServiceSoap", Namespace = BW2WebAppService.ServiceNamespace)]
    public class BW2WebAppService : SoapHttpClientProtocol
    {
        public const string ServiceNamespace = "http://nortavex.com/BW2WebAppService/";

        /// <summary>
        /// Returns the file's content when the server's copy is newer than lastWriteTime, which then holds the server file's time.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "DownloadFile", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] DownloadFile(string filename, ref DateTime lastWriteTime)
        {
            object[] results = Invoke("DownloadFile", new object[] { filename, lastWriteTime });
            lastWriteTime = (DateTime)results[1];
            return (byte[])results[0];
        }

        /// <summary>
        /// Lists the client files of a portal with their current versions.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "DownloadFileDataPrepare", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DownloadFileInfo[] DownloadFileDataPrepare(bool includeData, string portalGuid)
        {
            object[] results = Invoke("DownloadFileDataPrepare", new object[] { includeData, portalGuid });
            return (DownloadFileInfo[])results[0];
        }

        /// <summary>
        /// Returns a client file of a portal, or null when info.Version is already its current version.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "DownloadFileData", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] DownloadFileData(string portalGuid, DownloadFileInfo info)
        {
            object[] results = Invoke("DownloadFileData", new object[] { portalGuid, info });
            return (byte[])results[0];
        }
    }

    [Serializable]
    [XmlType(Namespace = BW2WebAppService.ServiceNamespace)]
    public class DownloadFileInfo
    {
        public string Filename { get; set; }

        public string Version { get; set; }

        /// <summary>1: the content may be sent gzip-compressed</summary>
        public int CompressionMode { get; set; }
    }
}
