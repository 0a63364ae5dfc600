<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Maintenance.aspx.cs" Inherits="Norvatro.Norverex.Apps4.Maintenance.Maintenance" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Maintenance Apps4</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>
            <asp:Button ID="Button1" runat="server" Text="Test base de données" OnClick="Button1_Click" />
            <asp:Button ID="Button2" runat="server" Text="Test web service" OnClick="Button2_Click" />
            <asp:Label ID="LblRetourTest" runat="server" />
        </div>
        <div>
            <asp:Label ID="label1" runat="server" Text="Maintenance des tables :" />
            <asp:CheckBox ID="CheckBoxClear" runat="server" Text="Vider" />
            <asp:CheckBox ID="CheckBoxReprise" runat="server" Text="Reprise" />
            <asp:CheckBox ID="CheckBoxPurge" runat="server" Text="Purge" />
            <asp:Button ID="btMaintenance" runat="server" Text="Lancer" OnClick="btMaintenance_Click" />
        </div>
        <div>
            <asp:Label ID="LabelError" runat="server" />
        </div>
    </form>
</body>
</html>
