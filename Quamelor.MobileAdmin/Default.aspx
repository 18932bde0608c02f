<%@ Page Language="C#" Inherits="Quamelor.DefaultPage" %>
<%-- The server's start page at the application root: where the server, its web interface and the client files are. --%>
<html>
<head><title>Server</title></head>
<body>
<p>Server address: <a href="<% DefaultPageUrl(); %>"><% DefaultPageUrl(); %></a></p>
<p>Web interface: <a href="<% WebInterfaceUrl(); %>"><% WebInterfaceUrl(); %></a></p>
<p>Client files: <a href="<% ClientFolderUrl(); %>"><% ClientFolderPath(); %></a></p>
<p>Domino files: <a href="<% DominoFolderUrl(); %>"><% DominoFolderPath(); %></a></p>
<p><% ServerSettings(); %></p>
</body>
</html>
