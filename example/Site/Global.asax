<%@ Application Inherits="SolvaVex.Example.Global" Language="C#" %>
