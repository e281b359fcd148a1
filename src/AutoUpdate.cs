/*
 * Client proxy for the update web service. The constructor takes the service address from
 * appSettings. Each method invokes the same-named SOAP operation with no arguments and casts the
 * first returned value to the declared type.
 */
using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace OMS_AutoSelfUpdate.iTEC21OMS_AutoUpdate
{
	/// <summary>
	/// 업데이트 웹 서비스(AutoUpdate)의 클라이언트 프록시입니다.
	/// 주소는 App.config의 appSettings에서 읽습니다.
	/// </summary>
	[WebServiceBinding(Name = "AutoUpdateSoap", Namespace = "http://tempuri.org/")]
	public class AutoUpdate : SoapHttpClientProtocol
	{
		public AutoUpdate()
		{
			// If the key is absent, AppSettings returns null and Url stays null; the tests swap
			// ":8787/" in this value for the port they choose.
			this.Url = ConfigurationManager.AppSettings["OMS_AutoSelfUpdate.iTEC21OMS_AutoUpdate.AutoUpdate"];
		}

		[SoapDocumentMethod("http://tempuri.org/GetVersionAutoUpdateScaning")]
		public DataSet GetVersionAutoUpdateScaning()
		{
			// Invoke returns the deserialized return values, and results[0] is the operation's
			// result.
			object[] results = this.Invoke("GetVersionAutoUpdateScaning", new object[0]);
			// When the response carries no result element, as when the service has no version
			// list, results[0] is null and the cast passes null to the caller.
			return (DataSet)results[0];
		}

		[SoapDocumentMethod("http://tempuri.org/GetOMS_VersionFile")]
		public string GetOMS_VersionFile()
		{
			object[] results = this.Invoke("GetOMS_VersionFile", new object[0]);
			return (string)results[0];
		}

		[SoapDocumentMethod("http://tempuri.org/GetOMSAutoUpdate_appName")]
		public string GetOMSAutoUpdate_appName()
		{
			object[] results = this.Invoke("GetOMSAutoUpdate_appName", new object[0]);
			return (string)results[0];
		}

		[SoapDocumentMethod("http://tempuri.org/GetAutoUpdatePath")]
		public string GetAutoUpdatePath()
		{
			object[] results = this.Invoke("GetAutoUpdatePath", new object[0]);
			return (string)results[0];
		}
	}
}
