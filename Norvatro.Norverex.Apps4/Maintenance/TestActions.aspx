<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="TestActions.aspx.cs" Inherits="Norvatro.Norverex.Apps4.Maintenance.TestActions" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Test des actions Apps4</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>
            <asp:Button ID="btnActionDate" runat="server" Text="Date serveur (P11)" OnClick="btnActionDate_Click" />
        </div>
        <div>
            se <asp:TextBox ID="txtSe" runat="server" />
            fakeIp <asp:TextBox ID="txtFakeIp" runat="server" />
            id <asp:TextBox ID="txtId" runat="server" />
            dt <asp:TextBox ID="txtDt" runat="server" />
            <asp:Button ID="btnActionDelta" runat="server" Text="Delta (P51)" OnClick="btnActionDelta_Click" />
        </div>
        <div>
            da <asp:TextBox ID="txtDa_63" runat="server" />
            ba <asp:TextBox ID="txtBa_63" runat="server" />
            id <asp:TextBox ID="txtId_63" runat="server" />
            code barre <asp:TextBox ID="txtCodebarre_63" runat="server" />
            fakeIp <asp:TextBox ID="txtFakeIp_63" runat="server" />
            <asp:Button ID="btnActionCompostage" runat="server" Text="Compostage (P63)" OnClick="btnActionCompostage_Click" />
        </div>
    </form>
</body>
</html>
