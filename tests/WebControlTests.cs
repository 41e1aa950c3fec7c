using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    // The example host, started as the README starts it, for the whole class.
    public class WebHost : IDisposable
    {
        /// <summary>
        /// A fixed port, shared by the host and every URL the tests build.
        /// </summary>
        public const int iPort = 18480;
        public readonly string sSite = Host.NewDir() + "/site";
        readonly Process host;

        public WebHost()
        {
            host = Process.Start(new ProcessStartInfo("bash",
                Host.sRepo + "/LorlevoSPS2007WebControls/example/start " + iPort + " " + sSite) { UseShellExecute = false });
            // Up to 121 attempts 500 ms apart, about a minute; once i reaches 120 the filter no
            // longer holds and the WebException ends the test run.
            for (int i = 0; ; i++)
            {
                try
                {
                    new WebClient().DownloadString("http://127.0.0.1:" + iPort + "/_layouts/lorlevo_scan/1033.xml");
                    return;
                }
                catch (WebException) when (i < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public void Dispose()
        {
            string sOut;
            // Stops the host by process ID through the kill command.
            Host.Run("kill", host.Id.ToString(), "/", out sOut);
            host.WaitForExit(10000);
        }
    }

    /// <summary>
    /// One WebHost is made for the whole class and handed to each test's constructor.
    /// </summary>
    public class WebControlTests : IClassFixture<WebHost>
    {
        const string sPage = "/_layouts/lorlevo_scan/scan.aspx";
        /// <summary>
        /// rootfolder names the target library; source is the page to return to.
        /// </summary>
        const string sQuery = "?rootfolder=/Shared%20Documents&source=/Shared%20Documents/Forms/AllItems.aspx";
        readonly WebHost web;
        readonly string sLibrary;

        public WebControlTests(WebHost web)
        {
            this.web = web;
            sLibrary = web.sSite + "/Shared Documents/";
            // The trial marker as a fresh install leaves it.
            File.Delete(Host.sMarker);
            // Installing writes a new trial marker dated now, which the trial-expiry test then
            // ages or removes.
            string sDir = Host.NewDir(), sOut;
            InstallerTests.Setup(sDir);
            Assert.Equal(0, InstallerTests.Installer(sDir, "install", out sOut));
        }

        static string Url(string sQueryString) { return "http://127.0.0.1:" + WebHost.iPort + sPage + sQueryString; }
        static string Get(string sQueryString = sQuery) { return new WebClient().DownloadString(Url(sQueryString)); }

        // The form as a browser would post it after pressing the hidden Save button.
        static string Save(string sHtml, Action<NameValueCollection> change, string sQueryString = sQuery)
        {
            NameValueCollection form = new NameValueCollection();
            // Keeps named inputs other than buttons, and checkboxes or radios only when checked; a
            // checked checkbox with no value posts "on", as browsers do.
            foreach (Match m in Regex.Matches(sHtml, "<input ([^>]*)>"))
            {
                Dictionary<string, string> a = Regex.Matches(m.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                    .ToDictionary(x => x.Groups[1].Value, x => WebUtility.HtmlDecode(x.Groups[2].Value));
                string sType = a.ContainsKey("type") ? a["type"] : "text";
                if (a.ContainsKey("name") && sType != "submit" && sType != "button" && (a.ContainsKey("checked") || (sType != "checkbox" && sType != "radio")))
                    form[a["name"]] = a.ContainsKey("value") ? a["value"] : (sType == "checkbox" ? "on" : "");
            }
            // Posts each select's selected option; the pattern relies on selected coming before
            // value, as the page renders it.
            foreach (Match m in Regex.Matches(sHtml, "<select name=\"([^\"]*)\".*?selected=\"selected\" value=\"([^\"]*)\"", RegexOptions.Singleline))
                form[m.Groups[1].Value] = m.Groups[2].Value;
            // The Save button's name is added so the server runs its click handler; the test's
            // changes come after, so they can override any field.
            form["WSScan$bWSScan_Save"] = "Save";
            change(form);
            return Encoding.UTF8.GetString(new WebClient().UploadValues(Url(sQueryString), form));
        }

        static string Field(string sHtml, string sId)
        {
            // The value attribute may be missing, and then the group is empty and "" is returned;
            // a missing field fails the test.
            Match m = Regex.Match(sHtml, "id=\"WSScan_" + sId + "\" type=\"hidden\"(?: value=\"([^\"]*)\")?");
            Assert.True(m.Success, sId);
            return WebUtility.HtmlDecode(m.Groups[1].Value);
        }

        static string Error(string sHtml) { return Regex.Match(sHtml, "id=\"WSScan_clError\"[^>]*>([^<]*)<").Groups[1].Value; }

        static string Base64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        [Fact]
        public void TheTrialPageShowsTextsDefaultsAndButtons()
        {
            string sHtml = Get();
            Assert.Contains("Scan a document (TRIAL VERSION)", sHtml);
            Assert.Contains(">Name the file automatically</label>", sHtml);
            Assert.Contains("<option selected=\"selected\" value=\"PDF\">PDF</option>", sHtml);
            Assert.Contains("value=\"Save\" onclick=\"WSScan_save();\"", sHtml);
            Assert.Contains("value=\"Scan\" onclick=\"WSScan_onclick(); return false;", sHtml);
            Assert.Contains("window.location=&#39;/Shared Documents/Forms/AllItems.aspx&#39;", sHtml);
            Assert.StartsWith("This document is created with trial version", Field(sHtml, "tbTrial"));
            Assert.Equal("Please enter the file name.", Field(sHtml, "tbFileNameError"));
        }

        [Fact]
        public void WithoutAMarkerOrThirtyDaysAfterItTheTrialIsExpired()
        {
            // First a marker 40 days old, then no marker at all: both pages must show the expiry
            // and neither button.
            File.SetLastWriteTime(Host.sMarker, DateTime.Now.AddDays(-40));
            string sOld = Get();
            File.Delete(Host.sMarker);
            foreach (string sHtml in new[] { sOld, Get() })
            {
                Assert.Contains("Trial period expired.", sHtml);
                Assert.DoesNotContain("bWSScan_Save", sHtml);
                Assert.DoesNotContain("bWSScan_Scan", sHtml);
            }
        }

        [Fact]
        public void OneScannedDocumentIsSavedIntoTheLibrary()
        {
            string sHtml = Save(Get(), f => { f["WSScan$tbName"] = "contract"; f["WSScan$tbData"] = Base64("%PDF scanned"); });
            Assert.Equal("", Error(sHtml));
            Assert.Equal("%PDF scanned", File.ReadAllText(sLibrary + "contract.pdf"));
            Assert.Equal("REDIR", Field(sHtml, "tbAction"));
            // EditForm of the new item, with Source and RootFolder URL-encoded: "/Shared
            // Documents" becomes %2fShared+Documents.
            Assert.Matches("^/Shared Documents/Forms/EditForm.aspx\\?ID=\\d+&Source=%2fShared\\+Documents%2fForms%2fAllItems.aspx&RootFolder=%2fShared\\+Documents$",
                Field(sHtml, "tbUrl"));
            Assert.Contains("Upload completed.", sHtml);
        }

        [Fact]
        public void SaveErrorsAreShownInTheForm()
        {
            string sHtml = Save(Get(), f => { f["WSScan$tbName"] = " "; f["WSScan$tbData"] = Base64("x"); });
            Assert.Equal("Please enter the file name.", Error(sHtml));

            File.WriteAllText(sLibrary + "kept.tif", "first");
            // With WSScan$ctl05 left out of the post, saving over the existing kept.tif fails and
            // the file keeps its first content.
            sHtml = Save(Get(), f => { f["WSScan$tbName"] = "kept"; f["WSScan$comboFormat"] = "TIFF"; f["WSScan$tbData"] = Base64("second"); f.Remove("WSScan$ctl05"); });
            Assert.Equal("The file could not be saved.", Error(sHtml));
            Assert.Equal("first", File.ReadAllText(sLibrary + "kept.tif"));

            // With no rootfolder in the query there is no library to save to.
            sHtml = Save(Get("?source=/"), f => { f["WSScan$tbName"] = "nowhere"; f["WSScan$tbData"] = Base64("x"); }, "?source=/");
            Assert.Equal("The file could not be saved.", Error(sHtml));
        }

        [Fact]
        public void SeveralScannedFilesAreUploadedInTurn()
        {
            int iBefore = Directory.GetFiles(sLibrary).Length;
            // tbFiles lists every scanned file, separated by '|', and tbFileName names the one
            // whose data is posted. Each save answers UPLOAD with the next name, and after the
            // third it answers REDIR to the source page.
            string sHtml = Save(Get(), f => { f["WSScan$tbName"] = "scan"; f["WSScan$tbFiles"] = "/scan/1.tif|/scan/2.tif|/scan/3.tif"; f["WSScan$tbFileName"] = "/scan/1.tif"; f["WSScan$tbData"] = Base64("page 1"); });
            Assert.Equal("UPLOAD", Field(sHtml, "tbAction"));
            Assert.Equal("/scan/2.tif", Field(sHtml, "tbFileName"));
            sHtml = Save(sHtml, f => f["WSScan$tbData"] = Base64("page 2"));
            Assert.Equal("UPLOAD", Field(sHtml, "tbAction"));
            Assert.Equal("/scan/3.tif", Field(sHtml, "tbFileName"));
            sHtml = Save(sHtml, f => f["WSScan$tbData"] = Base64("page 3"));
            Assert.Equal("REDIR", Field(sHtml, "tbAction"));
            Assert.Equal("/Shared Documents/Forms/AllItems.aspx", Field(sHtml, "tbUrl"));
            string[] saved = Directory.GetFiles(sLibrary).Select(File.ReadAllText).ToArray();
            Assert.Equal(iBefore + 3, saved.Length);
            Assert.Contains("page 1", saved);
            Assert.Contains("page 2", saved);
            Assert.Contains("page 3", saved);
        }

        [Fact]
        public void AScriptSourceIsNoRedirectTarget()
        {
            // A javascript: source must give an empty location both in the Cancel button and in
            // the redirect after saving.
            string sQueryString = "?rootfolder=/Shared%20Documents&source=javascript:alert(1)";
            Assert.Contains("window.location=&#39;&#39;;return false;", Get(sQueryString));
            string sHtml = Save(Get(sQueryString), f => { f["WSScan$tbName"] = "back"; f["WSScan$tbData"] = Base64("x"); f.Remove("WSScan$cbShowProperties"); }, sQueryString);
            Assert.Equal("REDIR", Field(sHtml, "tbAction"));
            Assert.Equal("", Field(sHtml, "tbUrl"));
        }

        // scan.js under node, with the element ids the control renders; the browser's document and the
        // ActiveX scanner object, which cannot run here, are stood in for.
        [Fact]
        public void ThePageScriptScansSavesAndGoesOn()
        {
            // Every id the page renders, as a JavaScript array literal, so the script finds all
            // the elements it looks up.
            string sIds = string.Join(",", Regex.Matches(Get(), " id=\"([^\"]+)\"").Cast<Match>().Select(m => "'" + m.Groups[1].Value + "'"));
            string sTest = Host.NewDir() + "/scan-test.js", sOut;
            File.WriteAllText(sTest, @"
var els = [" + sIds + @"].map(function (id) { return { id: id, value: '', checked: false, style: {}, clicks: 0, click: function () { this.clicks++; } }; });
var document = { getElementsByTagName: function () { return els; } }, window = { addEventListener: function () {} }, alerts = [];
function alert(s) { alerts.push(s); }
function ActiveXObject(sName) {
    this.GetScanData = function (sMulti) { return '/cache/' + sName + '.' + sMulti + '|/cache/2.tif'; };
    this.ReadFileToBase64String = function (sFile) { return 'base64 of ' + sFile; };
}
eval(require('fs').readFileSync(process.argv[2], 'utf8'));
var get = WSScan_get, out = [];
get('tbFileNameError').value = 'no name'; WSScan_onclick();
out.push(alerts.join(), get('bWSScan_Save').clicks);
get('tbName').value = 'doc'; get('rbMode_0').checked = true; WSScan_onclick();
out.push(alerts.length, get('tbFiles').value, get('tbFileName').value, get('tbData').value, get('bWSScan_Save').clicks);
WSScan_save();
out.push(get('trProcess').style.display, get('trControls').style.display);
get('tbAction').value = 'UPLOAD'; get('tbFileName').value = '/cache/2.tif'; WSScan_onload();
out.push(get('tbData').value, get('bWSScan_Save').clicks);
get('tbAction').value = 'REDIR'; get('tbUrl').value = '/Shared Documents/Forms/AllItems.aspx'; WSScan_onload();
out.push(window.location);
get('comboFormat').selectedIndex = 2; WSScan_formatchanged();
out.push(get('rbMode_0').disabled, get('rbMode_1').checked);
get('cbAutoName').checked = true; WSScan_autoname();
out.push(get('trName').style.display, get('trName1').style.display);
console.log(out.join('\n'));
");
            // node gets the test script and then scan.js, which the test script reads through
            // process.argv[2] and evaluates in its own scope.
            Assert.Equal(0, Host.Run("node", sTest + " " + web.sSite + "/_layouts/lorlevo_scan/scan.js", "/", out sOut));
            // First click with no name: one alert with the error text and no Save click. Second
            // click: no new alert, tbFiles holds both paths, tbFileName the first, tbData its
            // Base64, and Save is clicked once. Then save, UPLOAD onload, REDIR onload, format
            // change and auto-name give the remaining lines.
            Assert.Equal(new[] {
                "no name", "0", "1",
                "/cache/SybeVik.LorlevoTwainCom.true|/cache/2.tif", "/cache/SybeVik.LorlevoTwainCom.true", "base64 of /cache/SybeVik.LorlevoTwainCom.true", "1",
                "", "none", "base64 of /cache/2.tif", "2", "/Shared Documents/Forms/AllItems.aspx", "true", "true", "none", "none" },
                sOut.TrimEnd('\n').Split('\n'));
        }
    }
}
