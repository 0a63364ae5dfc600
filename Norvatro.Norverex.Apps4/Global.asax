<%@ Application Language="C#" CodeBehind="Global.asax.cs" Inherits="Norvatro.Norverex.Apps4.Global" %>
