<%@ WebService Language="C#" Class="WSAccesStub" %>
// Stand-in for the Norvatro WSAcces SOAP web service (not in the project): it answers the
// WSAcces proxy's calls from the ticket database, through the web application's data provider.
using System;
using System.Data;
using System.Web.Services;
using Norvatro.Norverex.Apps4.Core.WsAccesNorvatro;
using Norvatro.Norverex.DataProvider;

[WebService(Namespace = "http://www.norvatro.fr/WebServices/Norvatro.Solution.Acces.Web/")]
public class WSAccesStub : WebService
{
    [WebMethod]
    public string GetInfo()
    {
        return "WSAcces " + DataProviderFactory.GetDataProvider().GetServerDate().ToString("s");
    }

    [WebMethod]
    public AdhesionInfos ControleAcces(string codeBarre, string adresseIp, DateTime dateAcces)
    {
        NorverexDataProvider provider = DataProviderFactory.GetDataProvider();
        DataTable controle = provider.GetControleOnline(provider.GetClePointControl(adresseIp, null), codeBarre, dateAcces);
        AdhesionInfos infos = new AdhesionInfos();
        infos.Numero = codeBarre;
        infos.Message = "BILLET INCONNU";
        if (controle.Rows.Count > 0)
        {
            infos.Message = Convert.ToString(controle.Rows[0]["MessageRetour"]);
            infos.Nom = Convert.ToString(controle.Rows[0]["Nom"]);
            infos.Prenom = Convert.ToString(controle.Rows[0]["Prenom"]);
            infos.LibelleCatTarif = Convert.ToString(controle.Rows[0]["LibelleCourt"]);
        }
        return infos;
    }
}
