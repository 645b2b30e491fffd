<%@ WebService Language="C#" CodeBehind="FUWebService.asmx.cs" Class="FileUploadWeb.FUWebService" %>
