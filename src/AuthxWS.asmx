<%@ WebService Language="C#" Class="authxws.AuthxWS" %>
