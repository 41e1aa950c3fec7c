// Stand-in for SharePoint 2007's object model (Microsoft.SharePoint.dll, part of a host program that
// cannot be had here), with only the members DalsaLio calls. There is one site with one web; its
// lists live in memory for the life of the web application; a document library is a folder under
// the web application's root.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100 }

    public enum SPFieldType { Text = 2 }

    public class SPContext
    {
        private static readonly SPContext current = new SPContext();
        private readonly SPSite site = new SPSite(SPSite.siteId);

        public static SPContext Current { get { return current; } }
        public SPSite Site { get { return site; } }
        public SPWeb Web { get { return site.RootWeb; } }
    }

    // Every SPSite opened on the one site's ID has the same root web, and holds nothing to release.
    public class SPSite : IDisposable
    {
        internal static readonly Guid siteId = Guid.NewGuid();
        private static readonly SPWeb rootWeb = new SPWeb();

        public SPSite(Guid id)
        {
            if (id != siteId)
                throw new FileNotFoundException("The site " + id + " could not be found.");
        }

        public Guid ID { get { return siteId; } }
        public SPWeb RootWeb { get { return rootWeb; } }
        public bool AllowUnsafeUpdates { get; set; }

        public void Dispose()
        {
        }
    }

    public class SPWeb
    {
        private readonly SPListCollection lists = new SPListCollection();

        /// <summary>
        /// Always 1033 in this stub, whatever the web; SharePoint gives the web's own language.
        /// </summary>
        public uint Language { get { return 1033; } }
        public SPListCollection Lists { get { return lists; } }
        public bool AllowUnsafeUpdates { get; set; }

        public SPFolder GetFolder(string strUrl)
        {
            return new SPFolder(this, "/" + strUrl.Trim('/'));
        }
    }

    public class SPListCollection
    {
        private readonly List<SPList> lists = new List<SPList>();

        public SPList this[string strListName]
        {
            get { return Find(l => l.Title == strListName, "List '" + strListName + "'"); }
        }

        public SPList this[Guid uniqueID]
        {
            get { return Find(l => l.ID == uniqueID, "List " + uniqueID); }
        }

        private SPList Find(Predicate<SPList> match, string sList)
        {
            lock (lists)
            {
                SPList list = lists.Find(match);
                if (list == null)
                    throw new ArgumentException(sList + " does not exist.");
                return list;
            }
        }

        /// <summary>
        /// The description and the template type are ignored here, and the list's root URL is
        /// /Lists/ followed by the title; SharePoint builds the list from the template.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, "/Lists/" + title).ID;
        }

        private SPList Add(string title, string sRootUrl)
        {
            lock (lists)
            {
                if (lists.Exists(l => l.Title == title))
                    throw new ArgumentException("A list named '" + title + "' already exists.");
                SPList list = new SPList(title, sRootUrl);
                lists.Add(list);
                return list;
            }
        }

        // The library whose root folder is sUrl, made when first used.
        internal SPList Library(string sUrl)
        {
            lock (lists)
            {
                SPList list = lists.Find(l => l.RootUrl == sUrl);
                return list ?? Add(sUrl.Substring(sUrl.LastIndexOf('/') + 1), sUrl);
            }
        }
    }

    public class SPList
    {
        private readonly SPListItemCollection items;
        private readonly SPFieldCollection fields = new SPFieldCollection();
        private readonly SPView defaultView = new SPView();

        internal SPList(string title, string sRootUrl)
        {
            ID = Guid.NewGuid();
            Title = title;
            RootUrl = sRootUrl;
            items = new SPListItemCollection(this);
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        internal string RootUrl { get; private set; }
        public bool OnQuickLaunch { get; set; }
        public SPListItemCollection Items { get { return items; } }
        public SPFieldCollection Fields { get { return fields; } }
        public SPView DefaultView { get { return defaultView; } }
        public string DefaultViewUrl { get { return RootUrl + "/Forms/AllItems.aspx"; } }

        /// <summary>
        /// Does nothing in this stub, so list changes such as OnQuickLaunch hold at once and stay
        /// only in memory; SharePoint saves them to the content database here.
        /// </summary>
        public void Update()
        {
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items = new List<SPListItem>();

        internal SPListItemCollection(SPList list)
        {
            this.list = list;
        }

        // The new item joins the list, and is numbered, at its first Update.
        public SPListItem Add()
        {
            return new SPListItem(list);
        }

        internal void Save(SPListItem item)
        {
            lock (items)
            {
                if (item.ID == 0)
                {
                    item.ID = items.Count + 1;
                    items.Add(item);
                }
            }
        }

        internal SPListItem Find(string sField, string sValue)
        {
            lock (items)
                return items.Find(i => (i[sField] as string) == sValue);
        }

        public IEnumerator GetEnumerator()
        {
            lock (items)
                return items.ToArray().GetEnumerator();
        }
    }

    public class SPListItem
    {
        private readonly Hashtable values = new Hashtable();

        internal SPListItem(SPList list)
        {
            ParentList = list;
        }

        public object this[string fieldName]
        {
            get { return values[fieldName]; }
            set { values[fieldName] = value; }
        }

        public int ID { get; internal set; }
        public SPList ParentList { get; private set; }
        public string Title { get { return this["Title"] as string; } }

        public void Update()
        {
            ParentList.Items.Save(this);
        }
    }

    // An item takes a value under any field name, so a new field needs nothing kept.
    public class SPFieldCollection
    {
        /// <summary>
        /// Returns the display name as given; SharePoint creates the field and returns its internal
        /// name.
        /// </summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            return strDisplayName;
        }
    }

    public class SPView
    {
        private readonly SPViewFieldCollection viewFields = new SPViewFieldCollection();

        public SPViewFieldCollection ViewFields { get { return viewFields; } }

        public void Update()
        {
        }
    }

    // Nothing here shows a view, so its fields need nothing kept.
    public class SPViewFieldCollection
    {
        public void Add(string strField)
        {
        }
    }

    public class SPFolder
    {
        internal SPFolder(SPWeb web, string sUrl)
        {
            Web = web;
            Url = sUrl;
        }

        internal SPWeb Web { get; private set; }
        internal string Url { get; private set; }
        public SPFileCollection Files { get { return new SPFileCollection(this); } }
    }

    public class SPFileCollection
    {
        private readonly SPFolder folder;

        internal SPFileCollection(SPFolder folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The bytes go to a disk folder under the web application's root rather than into
        /// SharePoint's content database, and the library item is found by Name or made here.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            string sFolder = Path.Combine(HttpRuntime.AppDomainAppPath, folder.Url.TrimStart('/'));
            if (!Directory.Exists(sFolder))
                throw new DirectoryNotFoundException("The folder " + folder.Url + " does not exist.");
            string sPath = Path.Combine(sFolder, urlOfFile);
            if (File.Exists(sPath) && !overwrite)
                throw new IOException("A file with the name " + folder.Url + "/" + urlOfFile + " already exists.");
            File.WriteAllBytes(sPath, file);

            SPList library = folder.Web.Lists.Library(folder.Url);
            SPListItem item = library.Items.Find("Name", urlOfFile);
            if (item == null)
            {
                item = library.Items.Add();
                item["Name"] = urlOfFile;
                item.Update();
            }
            return new SPFile(item);
        }
    }

    public class SPFile
    {
        internal SPFile(SPListItem item)
        {
            Item = item;
        }

        public SPListItem Item { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate under the caller's own identity; SharePoint runs it as the application
        /// pool's account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        // Escapes every character that could end or break a JavaScript string literal (quotes,
        // backslashes, line ends, and markup) as \uXXXX.
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            if (scriptLiteralToEncode == null)
                return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in scriptLiteralToEncode)
            {
                if (char.IsLetterOrDigit(c) || " /.,:?=_-%#".IndexOf(c) >= 0)
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }
    }
}
