/*
 * Calls two operations of a remote SOAP web service through SoapHttpClientProtocol. Each public
 * method passes its arguments, in order, to Invoke under the operation's name, then casts the
 * first element of the returned array to its declared result type. The endpoint address is read
 * from application settings once, in the constructor, so a later change to that setting does not
 * affect an instance that already exists.
 */
namespace Norvatro.Norverex.Apps4.Core.WsAccesNorvatro {

    /// <summary>
    /// Proxy client du web service WSAcces ; son adresse vient du paramètre Norvatro_Norverex_Apps4_Core_WsAccesNorvatro_WSAcces.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WSAccesSoap", Namespace="http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/")]
    public class WSAcces : System.Web.Services.Protocols.SoapHttpClientProtocol {

        public WSAcces() {
            // Url can still be reassigned after construction, and each Invoke goes to whatever Url
            // holds at the time of the call.
            this.Url = global::Norvatro.Norverex.Apps4.Core.Properties.Settings.Default.Norvatro_Norverex_Apps4_Core_WsAccesNorvatro_WSAcces;
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/GetInfo", RequestNamespace="http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/", ResponseNamespace="http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetInfo() {
            // No arguments are sent, and the wrapped literal response carries one return value,
            // which is read as element zero.
            object[] results = this.Invoke("GetInfo", new object[0]);
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/ControleAcces", RequestNamespace="http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/", ResponseNamespace="http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public AdhesionInfos ControleAcces(string codeBarre, string adresseIp, System.DateTime dateAcces) {
            // The object array must keep the declared parameter order, because Invoke maps it by
            // position onto the parts of the request message.
            object[] results = this.Invoke("ControleAcces", new object[] {
                        codeBarre,
                        adresseIp,
                        dateAcces});
            return ((AdhesionInfos)(results[0]));
        }
    }
}
