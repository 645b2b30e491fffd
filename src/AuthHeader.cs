/*
 * SOAP header with plain username and password fields, which FUWebService's Check compares against
 * app settings.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace FileUploadWeb
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AuthHeader : SoapHeader
    {
        public string Username;
        public string Password;
    }
}
