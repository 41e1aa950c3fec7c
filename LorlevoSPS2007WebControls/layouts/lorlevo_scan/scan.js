// Lorlevo scanner: the page's side of the DalsaLio control. The installer's block in init.js loads
// this file into SharePoint's pages; it acts only where the control is on the page.

// The control's children keep their own ID at the end of the id the page gives them.
function WSScan_get(sId)
{
    var oAll = document.getElementsByTagName("*");
    for (var i = 0; i < oAll.length; i++)
    {
        var sElementId = oAll[i].id;
        if (sElementId == sId || sElementId.substr(sElementId.length - sId.length - 1) == "_" + sId)
            return oAll[i];
    }
    return null;
}

function WSScan_onclick()
{
    if (!WSScan_get("cbAutoName").checked && WSScan_get("tbName").value.replace(/^\s+|\s+$/g, "") == "")
    {
        alert(WSScan_get("tbFileNameError").value);
        return;
    }
    var oScanner = new ActiveXObject("SybeVik.LorlevoTwainCom");
    var sFiles = oScanner.GetScanData(WSScan_get("rbMode_0").checked ? "true" : "false");
    if (sFiles == "")
        return;
    WSScan_get("tbFiles").value = sFiles;
    WSScan_get("tbFileName").value = sFiles.split("|")[0];
    WSScan_get("tbData").value = oScanner.ReadFileToBase64String(WSScan_get("tbFileName").value);
    WSScan_get("bWSScan_Save").click();
}

function WSScan_save()
{
    WSScan_get("trProcess").style.display = "";
    WSScan_get("trControls").style.display = "none";
}

// The page mode is only for TIFF and PDF; the other formats are saved a page a file.
function WSScan_formatchanged()
{
    var bSingleOnly = WSScan_get("comboFormat").selectedIndex > 1;
    WSScan_get("rbMode_0").disabled = bSingleOnly;
    WSScan_get("rbMode_1").disabled = bSingleOnly;
    if (bSingleOnly)
        WSScan_get("rbMode_1").checked = true;
    return true;
}

function WSScan_autoname()
{
    var sDisplay = WSScan_get("cbAutoName").checked ? "none" : "";
    WSScan_get("trName").style.display = sDisplay;
    WSScan_get("trName1").style.display = sDisplay;
}

// After a save, the control asks for the next scanned file (UPLOAD) or for the way back (REDIR).
function WSScan_onload()
{
    var oAction = WSScan_get("tbAction");
    if (oAction == null)
        return;
    if (oAction.value == "UPLOAD")
    {
        var oScanner = new ActiveXObject("SybeVik.LorlevoTwainCom");
        WSScan_get("tbData").value = oScanner.ReadFileToBase64String(WSScan_get("tbFileName").value);
        WSScan_get("bWSScan_Save").click();
    }
    else if (oAction.value == "REDIR" && WSScan_get("tbUrl").value != "")
        window.location = WSScan_get("tbUrl").value;
}

if (window.attachEvent)
    window.attachEvent("onload", WSScan_onload);
else
    window.addEventListener("load", WSScan_onload, false);
