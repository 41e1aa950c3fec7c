/*
 * Builds a form control for a SharePoint page that takes base64 file content posted from the
 * browser and saves it as a file in a folder of the current site. CreateChildControls calls
 * CheckLicense first, then FillResources, and builds the form only when FillResources succeeds.
 * FillResources loads a string table for the web's language and reads, or first creates, a
 * settings list on the root web. Browser script and server share state through hidden inputs:
 * tbData carries the content and tbFiles a pipe-separated file list. bSave_Click saves through
 * SaveFile, then sets tbAction, tbFileName and tbUrl so the page either uploads the next file or
 * redirects.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
namespace Lorlevo.SPS2007.WebControls
{
    /// <summary>
    /// Designer metadata: ToolboxData is the markup template inserted when the control is dropped
    /// onto a page.
    /// </summary>
    [DefaultProperty("Text"),
     ToolboxData("<{0}:DalsaLio runat=server></{0}:DalsaLio>"),
	 ]
    public class DalsaLio : WebControl, INamingContainer
    {

        /// <summary>
        /// mainTable holds the option rows and sits inside a cell of controlsTable; buttonsTable
        /// holds Save, Scan and Cancel.
        /// </summary>
        protected Table mainTable;
        protected Table buttonsTable;
        
        protected Table controlsTable;
        /// <summary>
        /// Holds two entries, multipage at index 0 and single page at index 1, added in
        /// CreateChildControls.
        /// </summary>
        protected RadioButtonList rblFormat;        
        protected DropDownList comboFormat;
        protected DropDownList comboLanguage;
        protected CheckBox cbOverwrite;                        
        protected CheckBox cbAutoName;
        protected CheckBox cbShowProperties;
        protected CheckBox cbBW;
        protected CheckBox cbOCR;
        /// <summary>
        /// Maps upper-cased resource codes to localized text; FillResources fills it and
        /// GetResource reads it.
        /// </summary>
        protected StringDictionary langResources;
        /// <summary>
        /// Set by CheckLicense and kept in ViewState under TRIAL and TRIALEXPIRED across postbacks.
        /// </summary>
        protected bool bTrial, bTrialExpired;
        /// <summary>
        /// Setting name to value, taken from the config list's Title and Value columns and then
        /// topped up by CheckDefaults.
        /// </summary>
        protected Hashtable htSettings;

        /// <summary>
        /// tbData holds the base64 content of one file; SaveFile decodes it and empties it after
        /// every attempt, so the same bytes are not rendered back to the page.
        /// </summary>
        protected HtmlInputHidden tbData = new HtmlInputHidden();
        /// <summary>
        /// Pipe-separated list of file names; a single entry takes the single-save path in
        /// bSave_Click and more entries take the multi-file path.
        /// </summary>
        protected HtmlInputHidden tbFiles = new HtmlInputHidden();
        protected HtmlInputHidden tbFileName = new HtmlInputHidden();
        /// <summary>
        /// Set by bSave_Click to "", "UPLOAD" or "REDIR" to tell the page what to do after the
        /// postback.
        /// </summary>
        protected HtmlInputHidden tbAction = new HtmlInputHidden();
        protected HtmlInputHidden tbUrl = new HtmlInputHidden();
        protected HtmlInputHidden tbTrial = new HtmlInputHidden();
        /// <summary>
        /// One-based counter for the multi-file path; bSave_Click sets it to "2" after the first
        /// save and raises it by one after each later save.
        /// </summary>
        protected HtmlInputHidden tbFileNumber = new HtmlInputHidden();
        protected HtmlInputHidden tbResolution = new HtmlInputHidden();
        protected HtmlInputHidden tbFileNameError = new HtmlInputHidden();
        /// <summary>
        /// Filled from the SOURCEURL setting; when non-empty it is preferred over the "source"
        /// query-string value as the return address.
        /// </summary>
        protected HtmlInputHidden tbCustomBackURL = new HtmlInputHidden();
        protected HtmlInputHidden tbSettings = new HtmlInputHidden();
        protected HtmlInputHidden tbSelectScanner = new HtmlInputHidden();
        
        protected Button bScan = new Button();
        protected Button bSave = new Button();
        protected Button bCancel = new Button();
        protected TextBox tbName = new TextBox();
        /// <summary>
        /// Red asterisk placed beside the name caption.
        /// </summary>
        protected Label lbStar = new Label();
        protected Label lbCaptionName = new Label();
        protected Label lbFormatName = new Label();
        protected Label lbLanguageName = new Label();
        /// <summary>
        /// clStatus shows the completion message and clError shows validation or save errors.
        /// </summary>
        protected TableCell clStatus = new TableCell();
        protected TableCell clError = new TableCell();        
        /// <summary>
        /// Name caption row and name text box row; hidden by inline style when auto naming is on,
        /// and by Visible on the multi-file path.
        /// </summary>
        protected TableRow trName = new TableRow();
        protected TableRow trName1 = new TableRow();

        /// <summary>
        /// Title of the settings list on the root web; it is looked up by this title and created
        /// under it when missing.
        /// </summary>
        private const string sConfigName = "Lorlevo Scan Config";


        /// <summary>
        /// Creates the child controls and gives them fixed IDs so posted values map back to the
        /// same controls on each postback. Text, selections and layout that depend on settings or
        /// resources are set later in CreateChildControls.
        /// </summary>
        public DalsaLio()
        {

            controlsTable = new Table();
            controlsTable.Width = Unit.Percentage(99);
            buttonsTable = new Table();
            buttonsTable.CellSpacing = 3;
            
            clStatus.ID = "tdStatus";
            clStatus.CssClass = "ms-sectionheader";
            mainTable = new Table();
            mainTable.Width = Unit.Percentage(100);
            mainTable.CssClass = "ms-authoringcontrols";

            rblFormat = new RadioButtonList();
            rblFormat.ID = "rbMode";
            rblFormat.CssClass = "ms-descriptiontext";            
            cbOverwrite = new CheckBox();
            comboFormat = new DropDownList();
            comboFormat.ID = "comboFormat";
            // Item order matters: CreateChildControls treats indexes 0 and 1 (TIFF, PDF) as the
            // formats that allow multipage.
            comboFormat.Items.Add("TIFF");
            comboFormat.Items.Add("PDF");
            comboFormat.Items.Add("JPEG");
            comboFormat.Items.Add("GIF");
            comboFormat.Items.Add("PNG");
            comboFormat.Items.Add("BMP");
            comboFormat.Attributes.Add("onchange", "return WSScan_formatchanged();");
            
            cbOCR = new CheckBox();
            cbOCR.ID = "cbOCR";
            comboLanguage = new DropDownList();
            comboLanguage.ID = "comboLanguage";

            cbShowProperties = new CheckBox();
            cbShowProperties.ID = "cbShowProperties";

            cbBW = new CheckBox();
            cbBW.ID = "cbBW";

            bSave.ID = "bWSScan_Save";
            bSave.CssClass = "ms-ButtonHeightWidth";
            bSave.OnClientClick = "WSScan_save();";
            // Save is styled display:none, so it is not shown, yet it still renders, can post back
            // and raises bSave_Click on the server.
            this.bSave.Click += new System.EventHandler(this.bSave_Click);
            bSave.Style.Add(HtmlTextWriterStyle.Display, "none");
            bScan.ID = "bWSScan_Scan";
            bScan.CssClass = "ms-ButtonHeightWidth";
            // Returning false from the client handler stops any postback, and UseSubmitBehavior
            // false renders a plain button rather than a submit button.
            bScan.OnClientClick = "WSScan_onclick(); return false;";
            bScan.UseSubmitBehavior = false;

            bCancel.ID = "LorlevoScanCancel";
            bCancel.CssClass = "ms-ButtonHeightWidth";

            tbData.ID = "tbData";
            tbFiles.ID = "tbFiles";
            tbFileName.ID = "tbFileName";
            tbAction.ID = "tbAction";
            tbUrl.ID = "tbUrl";            
            tbFileNumber.ID = "tbFileNumber";
            tbTrial.ID = "tbTrial";
            tbResolution.ID = "tbResolution";
            clError.ID = "clError";
            tbFileNameError.ID = "tbFileNameError";
            tbCustomBackURL.ID = "tbCustomBackURL";
            tbSettings.ID = "tbSettings";
            tbSelectScanner.ID = "tbSelectScanner";
            trName.ID = "trName";
            trName1.ID = "trName1";
                                    
            lbStar.Text = "*";
            lbStar.ForeColor = System.Drawing.Color.Red;
            lbStar.Width = Unit.Pixel(5);
            lbCaptionName.Width = Unit.Pixel(30);
            lbFormatName.Width = Unit.Pixel(30);
            lbLanguageName.Width = Unit.Pixel(120);
            lbLanguageName.ID = "lblLanguage";

            tbName.ID = "tbName";
            tbName.Width = Unit.Pixel(250);
            cbAutoName = new CheckBox();
            cbAutoName.ID = "cbAutoName";

        }
        #region resources
        /// <summary>
        /// Returns false only when opening the root web or creating the settings list failed. In
        /// that case the message is shown through ShowError and the caller stops building the form.
        /// </summary>
        private bool FillResources()
        {
            //fill resources
            XmlDocument xDoc = new XmlDocument();
            string sPath = "";
            // If MapPath throws, sPath stays "" and the XML files are looked up by bare file name.
            try
            {
                sPath = this.Page.Server.MapPath("/_layouts/lorlevo_scan/");
            }
            catch
            {
            }
            // The file is named after the web's locale ID, so a web with Language 1031 loads
            // "1031.xml"; if that file is missing, "1033.xml" is loaded instead.
            if (File.Exists(sPath + SPContext.Current.Web.Language.ToString() + ".xml"))
                xDoc.Load(sPath + SPContext.Current.Web.Language.ToString() + ".xml");
            else
                xDoc.Load(sPath + "1033.xml");
            this.langResources = new StringDictionary();
            // Expects a SETTINGS root whose children each have CODE and VALUE elements; a repeated
            // CODE makes StringDictionary.Add throw.
            XmlNode xSettings = xDoc.SelectSingleNode("SETTINGS");
            foreach (XmlNode xNode in xSettings.ChildNodes)
            {
                langResources.Add(xNode.SelectSingleNode("CODE").InnerText.ToUpper(), xNode.SelectSingleNode("VALUE").InnerText);
            }
            //end
            //fill settings
            htSettings = new Hashtable();
            SPList adminList = null;
            string sException = "";
            // The delegate cannot pass exceptions out as values, so failures are carried out in
            // sException and checked after the call returns.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Objects from SPContext keep the user's rights, so the site is opened again here.
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                {

                    SPWeb rootWeb;
                    try
                    {                    
                        rootWeb = elevatedSite.RootWeb;
                        try
                        {
                            // The list indexer throws when no list has this title, which is
                            // treated as not found.
                            adminList = rootWeb.Lists[sConfigName];
                        }
                        catch
                        {
                            adminList = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        sException = ex.Message;
                        // This return leaves only the delegate; the site is still disposed and the
                        // error is reported below.
                        return;
                    }
                    // A missing list is created with seeded items; if creation fails, the message
                    // is recorded and no settings are read.
                    if (adminList == null)
                    {
                        try
                        {
                            adminList = CreateList(elevatedSite);
                        }
                        catch (Exception ex)
                        {
                            sException = ex.Message;
                        }
                    }
                    if (adminList != null)
                    {
                        // Each item's Title becomes the key, and a null Value becomes "". Two
                        // items with the same Title make Hashtable.Add throw, which reaches the
                        // catch in CreateChildControls.
                        foreach (SPListItem settingItem in adminList.Items)
                        {
                            //check value
                            string sValue = "";
                            if (settingItem["Value"] != null)
                                sValue = settingItem["Value"].ToString();
                            htSettings.Add(settingItem.Title, sValue);
                        }
                    }
                }
            }
            );
            // The error label becomes the control's only output, because CreateChildControls
            // returns before adding anything else.
            if (sException != "")
            {
                ShowError(sException);
                return false;
            }
            // Defaults apply only to keys the list lacks. A newly created list seeds BLACKWHITE as
            // FALSE, so the TRUE here takes effect only when that item is absent. The list never
            // seeds SOURCEURL, so it reads as "" unless an item is added by hand.
            CheckDefaults("AUTORESOLUTION", "");
            CheckDefaults("AUTONAME", "FALSE");
            CheckDefaults("FORMAT", "PDF");
            CheckDefaults("MULTIPAGE", "TRUE");
            CheckDefaults("OVERWRITE", "TRUE");
            CheckDefaults("SHOWPROPERTIES", "TRUE");
            CheckDefaults("BLACKWHITE", "TRUE");
            CheckDefaults("OCR", "TRUE");
            CheckDefaults("LANGUAGE", "5");
            CheckDefaults("SHOWSETTINGS", "TRUE");
            CheckDefaults("SCANSELECT", "TRUE");
            CheckDefaults("SOURCEURL", "");
            //end
            return true;
        }
        /// <summary>
        /// Lookup is by the upper-cased name; an unknown code returns the name itself, so a missing
        /// "SAVE" entry shows the text SAVE.
        /// </summary>
        public string GetResource(string sName)
        {            
            //get resource for current user language
            if (langResources.ContainsKey(sName.ToUpper()))
                return langResources[sName.ToUpper()];
            else
                return sName;
        }
        #endregion

        /// <summary>
        /// Returns "" for a missing key. Callers compare against the exact string "TRUE", so a
        /// value stored as "true" reads as off.
        /// </summary>
        private string SettingsValue(string sKey)
        {
            if (!htSettings.Contains(sKey)) 
                return "";
            else
                return htSettings[sKey].ToString();
        }
        /// <summary>
        /// Adds the key only when absent, so values read from the list always win.
        /// </summary>
        private void CheckDefaults(string sKey, string sValue)
        {
            if (!htSettings.Contains(sKey))
                htSettings.Add(sKey, sValue);
        }
        /// <summary>
        /// Creates a generic list off the quick launch, adds a text Value column, shows that column
        /// in the default view and seeds one item per setting. Exceptions are not caught here;
        /// FillResources records them.
        /// </summary>
        private SPList CreateList(SPSite site)
        {            
            // Lets the root web accept writes during a GET request, which SharePoint otherwise
            // rejects without a form digest.
            site.AllowUnsafeUpdates = true;
            SPWeb rootWeb = site.RootWeb;
            rootWeb.AllowUnsafeUpdates = true;
            SPListCollection lists = rootWeb.Lists;
            SPList list = null;
            Guid gList = lists.Add(sConfigName, "Lorlevo Scanner Plug-in Settings", SPListTemplateType.GenericList);            
            list = rootWeb.Lists[gList];
            list.OnQuickLaunch = false;
            list.Update();
            list.Fields.Add("Value", SPFieldType.Text, false);
            list.Update();
            list = rootWeb.Lists[gList];
            SPView view = list.DefaultView;
            SPViewFieldCollection viewFields = view.ViewFields;
            viewFields.Add("Value");
            view.Update();
            SPListItem item;
            item = list.Items.Add();
            // AUTORESOLUTION gets no Value, so FillResources reads it as "".
            item["Title"] = "AUTORESOLUTION";
            item.Update();          
            item = list.Items.Add();
            item["Title"] = "AUTONAME";
            item["Value"] = "FALSE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "MULTIPAGE";
            item["Value"] = "TRUE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "OVERWRITE";
            item["Value"] = "TRUE";
            item.Update();            
            item = list.Items.Add();
            item["Title"] = "SHOWPROPERTIES";
            item["Value"] = "TRUE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "BLACKWHITE";
            item["Value"] = "FALSE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "FORMAT";
            item["Value"] = "PDF";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "OCR";
            item["Value"] = "TRUE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "LANGUAGE";
            item["Value"] = "5";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "SHOWSETTINGS";
            item["Value"] = "TRUE";
            item.Update();
            item = list.Items.Add();
            item["Title"] = "SCANSELECT";
            item["Value"] = "TRUE";
            item.Update();
            return list;
        }

        /// <summary>
        /// Returns the input unchanged when it is null, empty, has no colon, or has '/', '\\', '?'
        /// or '#' before the first colon, so such values are treated as relative. Otherwise it
        /// keeps the value only when the scheme is http or https and returns "" for any other
        /// scheme. For "/lists/a:b" the '/' comes first, so the value is kept; "ftp:x" has scheme
        /// ftp and yields "".
        /// </summary>
        private static string RedirectTarget(string sUrl)
        {
            if (string.IsNullOrEmpty(sUrl))
                return sUrl;
            int iColon = sUrl.IndexOf(':');
            if (iColon < 0 || sUrl.IndexOfAny(new char[] { '/', '\\', '?', '#' }, 0, iColon) >= 0)
                return sUrl;
            string sScheme = "";
            // Whitespace and control characters are dropped from the scheme before comparing, so
            // "h\ttp:x" reads as http and is kept.
            for (int i = 0; i < iColon; i++)
            {
                char c = sUrl[i];
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                    sScheme += c;
            }
            sScheme = sScheme.ToLowerInvariant();
            if (sScheme == "http" || sScheme == "https")
                return sUrl;
            return "";
        }

        private void ShowError(string errMessage)
        {
            // The label is appended to the end of Controls, after whatever children already exist.
            Label tbErr = new Label();
            tbErr.ForeColor = Color.Red;
            Controls.Add(tbErr);
            tbErr.Text = errMessage;
        }
        /// <summary>
        /// Returns "" on success or the exception message on failure. On success it also stores the
        /// list's edit-form URL for the new item in ViewState["EDITURL"], which bSave_Click reads
        /// when properties are to be shown.
        /// </summary>
        private string SaveFile(string sFileName)
        {
            string sReturn = "";
            
            try
            {
                
                SPWeb rootFolderWeb = SPContext.Current.Web;                
                string rootFolder = this.Page.Request.QueryString["rootfolder"];                
                // The target folder comes from the "rootfolder" query-string value, resolved
                // against the current web.
                SPFolder rootFolderAct = rootFolderWeb.GetFolder(rootFolder);
                
                // When overwrite is off and a file with this name exists, Files.Add throws and the
                // message is returned to the caller.
                SPFile spf = rootFolderAct.Files.Add(sFileName, Convert.FromBase64String(tbData.Value), cbOverwrite.Checked);

                string sEditUrl = spf.Item.ParentList.DefaultViewUrl;

                // Cuts the default view URL just after "/Forms/" (7 characters), so
                // "…/Docs/Forms/AllItems.aspx" becomes "…/Docs/Forms/" and EditForm.aspx is
                // appended.
                int iFormIndex = sEditUrl.IndexOf("/Forms/");
                sEditUrl = sEditUrl.Substring(0, iFormIndex + 7);
                // The return address passed as Source prefers the SOURCEURL setting and falls back
                // to the "source" query-string value.
                string sSourceValue = tbCustomBackURL.Value;
                if (sSourceValue == "")
                    sSourceValue = this.Page.Request.QueryString["source"];

                ViewState["EDITURL"] = sEditUrl + "EditForm.aspx?ID=" + spf.Item.ID.ToString() + "&Source=" + HttpUtility.UrlEncode(sSourceValue) + "&RootFolder=" + HttpUtility.UrlEncode(rootFolder);
            }
            catch (Exception ex)
            {                
                sReturn = ex.Message;                
            }
            // Runs after both success and failure, so the next postback carries no leftover
            // content.
            tbData.Value = "";
            return sReturn;
        }
        
        /// <summary>
        /// Handles the Save postback for one file at a time. With one entry in tbFiles, it saves
        /// under the chosen or generated name. With several entries, it saves the current content,
        /// then either names the next entry for the page to upload or ends with a redirect.
        /// </summary>
        protected void bSave_Click(object sender, EventArgs e)    
        {
            // Makes sure the controls and settings built in CreateChildControls exist before their
            // values are read.
            EnsureChildControls();
            // A name is required unless auto naming is on; on failure tbFileName is cleared and
            // nothing is saved.
            if (!cbAutoName.Checked && tbName.Text.Trim() == "")
            {
                clError.Text = GetResource("NAME_NOT_DEFINED");
                tbFileName.Value = "";
            }
            else
            {
                clError.Text = "";
                
                string ext = "";
                

                // Maps the format to an extension; a value not listed leaves ext as "", and the
                // file gets no extension.
                switch (comboFormat.SelectedValue)
                {
                    case "TIFF": ext = ".tif"; break;
                    case "PDF": ext = ".pdf"; break;
                    case "BMP": ext = ".bmp"; break;
                    case "JPEG": ext = ".jpg"; break;
                    case "GIF": ext = ".gif"; break;
                    case "PNG": ext = ".png"; break;                    
                }
                string sFileName;
                // Auto names use the current tick count, for example "633977700000000000.pdf".
                if (cbAutoName.Checked)
                    sFileName = DateTime.Now.Ticks.ToString() + ext;
                else
                    sFileName = tbName.Text + ext;

                // Splitting an empty string yields one empty element, so an empty tbFiles also
                // takes the single-file path.
                string[] dataFiles = tbFiles.Value.Split('|');
                if (dataFiles.Length == 1)
                {
                    string sSaveResult = SaveFile(sFileName);
                    if (sSaveResult != "")
                    {
                        // Shows the generic FILE_SAVE_ERROR text; the exception message from
                        // SaveFile is not shown on this path.
                        clError.Text = GetResource("FILE_SAVE_ERROR");
                        tbFileName.Value = "";
                    }
                    else
                    {                        
                        clStatus.Text = GetResource("UPLOAD_COMPLETED");
                        tbAction.Value = "REDIR";
                        // Redirects to the new item's edit form when properties are to be shown;
                        // otherwise to the filtered return address.
                        if (cbShowProperties.Checked)
                        {
                            tbUrl.Value = ViewState["EDITURL"].ToString();
                        }
                        else
                        {
                            if (tbCustomBackURL.Value == "")
                                tbUrl.Value = RedirectTarget(this.Page.Request.QueryString["source"]);
                            else
                                tbUrl.Value = RedirectTarget(tbCustomBackURL.Value);
                        }
                    }
                }
                else
                {
                    // Locks the form during a multi-file run. Files on this path are always named
                    // by tick count, whatever tbName holds.
                    bCancel.Enabled = false;
                    bScan.Visible = false;
                    rblFormat.Enabled = false;
                    trName.Visible = false;
                    trName1.Visible = false;
                                        
                    int i = 0;
                    
                    // Turns the counter into a zero-based index i of the entry just saved. The
                    // first postback has "" and gives i = 0 and counter "2"; counter "2" gives i =
                    // 1 and "3". A non-numeric value makes int.Parse throw.
                    if (tbFileNumber.Value == "")
                        tbFileNumber.Value = "2";
                    else
                    {
                        i = int.Parse(tbFileNumber.Value) - 1;                        
                        tbFileNumber.Value = Convert.ToString(i + 2);
                    }
                    
                    string save = SaveFile(DateTime.Now.Ticks.ToString() + ext);
                    tbData.Value = ""; 
                    if (save != "")
                    {
                        // On this path the raw exception message is shown and tbAction is cleared,
                        // which ends the run.
                        clError.Text = save;
                        tbAction.Value = "";
                    }
                    else
                        if (i < dataFiles.Length - 1)
                        {
                            tbAction.Value = "UPLOAD";
                            tbFileName.Value = dataFiles[i + 1];
                        }
                        else
                        {                            
                            tbAction.Value = "REDIR";
                            if (tbCustomBackURL.Value == "")
                                tbUrl.Value = RedirectTarget(this.Page.Request.QueryString["source"]);
                            else
                                tbUrl.Value = RedirectTarget(tbCustomBackURL.Value);
                            tbFileName.Value = "";                            
                        }
                }
            }
        }
        /// <summary>
        /// Checks the file system only on the first request and reuses the ViewState flags on
        /// postbacks. A missing file means trial and expired. A file of exactly 3 bytes means not
        /// trial. Any other size means trial, expired once 30 days after the file's creation time
        /// fall before today. Any exception means trial but not expired.
        /// </summary>
        private void CheckLicense()
        {
            if (this.ViewState["TRIAL"] == null)
            {
                try
                {
                    string sPath = System.Environment.SystemDirectory + "\\syssiop.tsp";
                    if (!File.Exists(sPath))
                    {
                        bTrialExpired = true;
                        bTrial = true;
                    }
                    else
                    {
                        FileInfo fInfo = new FileInfo(sPath);
                        if (fInfo.Length == 3)
                        {
                            bTrial = false; bTrialExpired = false;
                        }
                        else
                        {
                            bTrial = true;
                            //check time                                                
                            this.bTrialExpired = fInfo.CreationTime.AddDays(30) < System.DateTime.Today;                            
                        }
                    }
                }
                catch
                {
                    this.bTrial = true; this.bTrialExpired = false;
                }
                this.ViewState["TRIALEXPIRED"] = this.bTrialExpired;
                this.ViewState["TRIAL"] = this.bTrial;
            }
            else
            {
                this.bTrial = (bool)this.ViewState["TRIAL"];
                this.bTrialExpired = (bool)this.ViewState["TRIALEXPIRED"];
            }
        }
        /// <summary>
        /// Builds the whole form after CheckLicense and FillResources. Hidden fields come first,
        /// then controlsTable with mainTable nested in its options row. The whole body sits in one
        /// try, so any exception adds a label with its message after whatever was already built.
        /// </summary>
        protected override void CreateChildControls()
        {            
            try
            {                              
                CheckLicense();
                // On failure the error label from FillResources is the only output.
                if (FillResources() == false)
                    return;
                rblFormat.Items.Add(GetResource("MULTIPAGE"));
                rblFormat.Items.Add(GetResource("SINGLEPAGE"));
                //set values

                comboFormat.SelectedValue = SettingsValue("FORMAT");
                tbResolution.Value = SettingsValue("AUTORESOLUTION");
                tbSettings.Value = SettingsValue("SHOWSETTINGS");
                // SCANSELECT is lower-cased before it goes to the page, so "TRUE" is sent as
                // "true".
                tbSelectScanner.Value = SettingsValue("SCANSELECT").ToLower();
                tbCustomBackURL.Value = SettingsValue("SOURCEURL");
                // Multipage is selected only for TIFF or PDF; with FORMAT "JPEG" (index 2), single
                // page is selected and the list is disabled by attribute.
                if (SettingsValue("MULTIPAGE") == "TRUE" && comboFormat.SelectedIndex < 2)
                    rblFormat.SelectedIndex = 0;
                else
                    rblFormat.SelectedIndex = 1;
                if (comboFormat.SelectedIndex > 1)
                    rblFormat.Attributes.Add("disabled", "-1");
                cbOverwrite.Text = GetResource("OVERWRITE");
                cbOverwrite.Checked = SettingsValue("OVERWRITE") == "TRUE" ? true : false;
                cbShowProperties.Text = GetResource("PROPERTIES");
                cbShowProperties.Checked = SettingsValue("SHOWPROPERTIES") == "TRUE" ? true : false;
                cbBW.Text = GetResource("BW");
                cbBW.Checked = SettingsValue("BLACKWHITE") == "TRUE" ? true : false;
                bSave.Text = GetResource("SAVE");
                bScan.Text = GetResource("SCAN");
                bCancel.Text = GetResource("CANCEL");
                lbCaptionName.Text = GetResource("NAME");
                cbAutoName.Text = GetResource("AUTONAME");
                cbAutoName.Checked = SettingsValue("AUTONAME") == "TRUE" ? true : false;
                // Hidden by inline style rather than Visible, so the rows still render and can be
                // shown again on the page.
                if (cbAutoName.Checked)
                {
                    trName.Style.Add(HtmlTextWriterStyle.Display, "none");
                    trName1.Style.Add(HtmlTextWriterStyle.Display, "none");
                }
                lbFormatName.Text = GetResource("FORMAT");
                lbLanguageName.Text = GetResource("LANGUAGE");
                Controls.Add(tbData);
                Controls.Add(tbFileName);
                // Carries the localized "name not defined" text to the page in a hidden field.
                tbFileNameError.Value = GetResource("NAME_NOT_DEFINED");
                Controls.Add(tbFileNameError);
                Controls.Add(tbFiles);
                Controls.Add(tbAction);
                Controls.Add(tbUrl);
                
                if (bTrial)
                    tbTrial.Value = "This document is created with trial version of Lorlevo SharePoint Scanner Plug-in. Please visit our site (http://www.vendor.example) or write us (sales@vendor.example) to purchase non-trial version.";
                else
                    tbTrial.Value = "";
                Controls.Add(tbTrial);                
                Controls.Add(tbFileNumber);                
                Controls.Add(tbCustomBackURL);
                Controls.Add(tbResolution);
                Controls.Add(tbSettings);
                Controls.Add(tbSelectScanner);

                Controls.Add(controlsTable);
                
                // The first row holds the error cell spanning both columns.
                TableRow tr = new TableRow();
                this.controlsTable.Rows.Add(tr);                                
                clError.ColumnSpan = 2;
                clError.CssClass = "ms-descriptiontext";
                clError.ForeColor = System.Drawing.Color.Red;
                tr.Cells.Add(clError);

                tr = new TableRow();
                this.controlsTable.Rows.Add(tr);
                TableCell tc = new TableCell();
                tc.ColumnSpan = 2;
                tc.CssClass = "ms-sectionline";
                tr.Cells.Add(tc);
                // trProcess is rendered hidden; its cell has text only in trial mode.
                tr = new TableRow();
                tr.ID = "trProcess";
                tr.Style.Add(HtmlTextWriterStyle.Display, "none");
                tc = new TableCell();
                tc.CssClass = "ms-sectionheader";
                tc.ColumnSpan = 2;
                if (bTrial)
                    tc.Text = "TRIAL VERSION";
                this.controlsTable.Rows.Add(tr);
                
                tr.Cells.Add(tc);
                // trControls holds the caption cell and the cell containing mainTable.
                tr = new TableRow();
                this.controlsTable.Rows.Add(tr);
                tr.ID = "trControls";
                tc = new TableCell();
                tc.CssClass = "ms-sectionheader";
                tc.Text = GetResource("SCAN_TITLE_SECOND");
                if (bTrial) tc.Text += " (TRIAL VERSION)";
                tr.Cells.Add(tc);
                tc = new TableCell();
                tc.CssClass = "ms-authoringcontrols ms-inputformcontrols"; 
                tr.Cells.Add(tc);
                tc.Controls.Add(mainTable);
                tr = new TableRow();
                mainTable.Rows.Add(tr);

                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);                
                tc.Controls.Add(cbAutoName);
                cbAutoName.Attributes.Add("onclick", "WSScan_autoname()");



                mainTable.Rows.Add(trName);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                trName.Cells.Add(tc);
                tc.Controls.Add(lbCaptionName);
                tc.Controls.Add(lbStar);
                tc.Width = Unit.Pixel(60);
                mainTable.Rows.Add(trName1);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                trName1.Cells.Add(tc);
                tc.Controls.Add(tbName);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(lbFormatName);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(comboFormat);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                // The OCR row is rendered hidden and the box is unchecked here whatever the OCR
                // setting holds.
                cbOCR.Text = GetResource("OCR");
                tc.Controls.Add(cbOCR);
                tc.Style.Add(HtmlTextWriterStyle.Display, "none");
                cbOCR.Checked = false;

                //Fill Languages                
                ListItem li;
                // Each item value is a fixed numeric code; English ("5") is added first, so it is
                // selected when no other value is set.
                li = new ListItem(GetResource("ENGLISH"), "5");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("CHINESE_SIMPLIFIED"), "0");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("CHINESE_TRADITIONAL"), "1");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("CZECH"), "2");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("DANISH"), "3");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("DUTCH"), "4");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("FINNISH"), "6");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("FRENCH"), "7");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("GERMAN"), "8");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("GREEK"), "9");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("HUNGARIAN"), "10");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("ITALIAN"), "11");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("JAPANESE"), "12");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("KOREAN"), "13");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("NORWEGIAN"), "14");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("POLISH"), "15");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("PORTUGUESE"), "16");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("RUSSIAN"), "17");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("SPANISH"), "18");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("SWEDISH"), "19");
                comboLanguage.Items.Add(li);
                li = new ListItem(GetResource("TURKISH"), "20");
                comboLanguage.Items.Add(li);
                string sLang = "5";
                // A LANGUAGE value not in the list makes the setter throw; the empty catch leaves
                // the first item, English, selected.
                try
                {
                    sLang = SettingsValue("LANGUAGE");
                    comboLanguage.SelectedValue = sLang;
                }
                catch { }
                // The language caption and list rows are rendered hidden.
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(lbLanguageName);
                tc.Style.Add(HtmlTextWriterStyle.Display, "none");
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(comboLanguage);
                tc.Style.Add(HtmlTextWriterStyle.Display, "none");
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(rblFormat);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(cbOverwrite);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(cbShowProperties);
                tr = new TableRow();
                mainTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Controls.Add(cbBW);
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tc.CssClass = "ms-sectionline";
                tr.Cells.Add(tc);

                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tc.CssClass = "ms-descriptiontext";
                tc.Height = Unit.Pixel(10);
                tr.Cells.Add(tc);
                
                // trButtons has two cells; the second holds either the expiry message or the
                // button table.
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tr.Cells.Add(tc);
                tc = new TableCell();
                tr.Cells.Add(tc);
                tr.ID = "trButtons";
                
                // When expired, Save, Scan and Cancel are never added, so the page has no way to
                // post a save.
                if (bTrialExpired)
                {
                    tc.ColumnSpan = 2;
                    tc.CssClass = "ms-descriptiontext";
                    tc.ForeColor = System.Drawing.Color.Red;
                    tc.Text = "Trial period expired. To purchase this component please follow instructions on <a href='http://www.vendor.example'>our site</a>";
                }
                else
                {
                    tc.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
                    tc.Controls.Add(buttonsTable);                    
                    tr = new TableRow();
                    buttonsTable.Rows.Add(tr);
                    tc = new TableCell();
                    tr.Cells.Add(tc);
                    tc.Controls.Add(bSave);
                    tc = new TableCell();
                    tr.Cells.Add(tc);
                    tc.Controls.Add(bScan);
                    tc = new TableCell();
                    tr.Cells.Add(tc);
                    // The return address prefers SOURCEURL and falls back to the "source"
                    // query-string value, as SaveFile does.
                    string sSourceValue = tbCustomBackURL.Value;
                    if (sSourceValue == "")
                        sSourceValue = this.Page.Request.QueryString["source"];
                    // Cancel navigates on the client to the filtered address, encoded as a script
                    // string literal, and returns false so no postback occurs.
                    bCancel.OnClientClick = "window.location='" + SPHttpUtility.EcmaScriptStringLiteralEncode(RedirectTarget(sSourceValue)) + "';return false;";
                    tc.Controls.Add(bCancel);
                }
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tc.ColumnSpan = 2;
                tc.CssClass = "ms-descriptiontext";
                tc.Height = Unit.Pixel(40);
                tr.Cells.Add(tc);
                // Status row; bSave_Click writes the completion message into clStatus.
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                clStatus.ColumnSpan = 2;
                clStatus.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");
                tr.Cells.Add(clStatus);
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tr.Cells.Add(tc);
                tc.ColumnSpan = 2;
                tc.CssClass = "ms-sectionline";
                // Footer row with fixed notice text.
                tr = new TableRow();
                controlsTable.Rows.Add(tr);
                tc = new TableCell();
                tc.CssClass = "ms-descriptiontext";
                tc.ColumnSpan = 2;
                tr.Cells.Add(tc);
                tc.Text = "© Copyright 2006-2010 <a href='http://www.vendor.example'>Lorlevo Information Solutions Ltd.</a> Ver. P.5.3";
            }
            catch (Exception e)
            {
                Label lbError = new Label();
                lbError.Text = e.Message;
                Controls.Add(lbError);
            }
        }
    }
}
