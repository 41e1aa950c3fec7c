<%@ Page Language="C#" %>
<%@ Register Assembly="LorlevoSPS2007WebControls" Namespace="Lorlevo.SPS2007.WebControls" TagPrefix="lorlevo" %>
<html>
<head>
    <title>Scan</title>
    <script type="text/javascript" src="/_layouts/lorlevo_scan/scan.js"></script>
</head>
<body>
    <form id="formScan" runat="server">
        <lorlevo:DalsaLio ID="WSScan" runat="server" />
    </form>
</body>
</html>
