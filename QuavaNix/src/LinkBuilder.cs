/*
 * Builds and opens web links for numeric link ids. A link is either a branded target read from an
 * XML branding file or a generic link on a configured base address that carries linkid, SrcID, an
 * encoded account email and extra query data. GetInstance returns one shared builder.
 * LoadLinkIdsFromFile fills its branded fields, and GetBrandedLink returns them to GetLinkUrl, so
 * branded links depend on that load having run on the same instance. GoLinkId passes GetLinkUrl's
 * result to GoURL, which chooses how to start the browser from the platform and a config switch.
 */
using System;
using System.Xml;

namespace Dalvonia
{
    class LinkBuilder
    {
        /// <summary>
        /// Lies below every id listed here. Unlike the others it is a static field, not a const, so
        /// it can't serve as a switch case label.
        /// </summary>
        public static int LINK_DALVONIA2_UNSPECIFIED = -1;
        /// <summary>
        /// Each id is sent as the linkid query value of the generic link. Only the ids handled in
        /// GetBrandedLink can resolve to a branded target.
        /// </summary>
        public const int LINK_DALVONIA2_FORGET_PASS = 297;
        public const int LINK_DALVONIA2_CONTACT_SUPPORT = 298;
        public const int LINK_DALVONIA2_CONTACT_SALES = 299;
        public const int LINK_DALVONIA2_SIGNUP_PASS = 300;
        public const int LINK_DALVONIA2_BUYMORE = 301;
        public const int LINK_DALVONIA2_FAQS = 302;
        public const int LINK_DALVONIA2_LAUNCH_WEB = 303;
        public const int LINK_DALVONIA2_SEARCH = 304;
        public const int LINK_DALVONIA2_UNINSTALL = 305;
        public const int LINK_DALVONIA2_MANAGE_USERS = 306;
        public const int LINK_DALVONIA2_MOBILE_APPS = 307;
        public const int LINK_DALVONIA_ABOUT_URL = 308;
        public const int LINK_MANAGE_POLICY = 309;
        public const int LINK_COLD_STORAGE_INFO = 310;
        public const int LINK_COLD_STORAGE_STATUS = 311;
        public const int LINK_DALVONIA2_MYCOMPUTERS_VIEW      = 312;
        public const int LINK_DALVONIA2_LEARN_INSTANT_STORAGE = 313;
        public const int LINK_DALVONIA2_LEARN_CONFLICTS       = 314;
        public const int LINK_DALVONIA2_CHANGE_LOGS = 315;
        public const int LINK_DALVONIA2_GO_BUSINESS = 316;
        public const int LINK_DALVONIA2_GO_SITE = 317;


        public const int LINK_HOWTO_OBTAIN_CES_KEY = 322;
        public const int LINK_WHERE_TO_FIND_CES_KEY = 323;
        public const int LINK_CES_HOWTO_FORMAT_NTFS = 324;
        public const int LINK_SPEED_MORE_INFO = 325;
        public const int LINK_MACHINES_EXCEEDED_INFO = 326;
        public const int LINK_DALVONIA2_FAQ_FREE = 327;
        public const int LINK_DALVONIA2_OOPS = 334;
        public const int LINK_DALVONIA2_DOTNET_TROUBLESHOOT = 335;
        public const int LINK_DALVONIA2_MULTITHREADS_INFO = 336;
        public const int LINK_DALVONIA2_HYBRID_INFO = 337;
        public const int LINK_DALVONIA2_LICENSE_AGREEMENT = 346;	
		public const int LINK_DALVONIA2_BANNER_LINK = 347;

        /// <summary>
        /// Branded targets for the ids GetBrandedLink handles. Each stays null until
        /// LoadLinkIdsFromFile finds its element, and an element with no text stores an empty
        /// string; GetLinkUrl treats both as having no branded target.
        /// </summary>
        private string _slnkContactSupport;
        private string _slnkContactSales;
        private string _slnkBuyMore;
        private string _slnkFaq;
        private string _slnkAbout;
        private string _slnkSite;
        private string _sLinkBannerAbout;
        private string _sLinkLicAgree;
        private string _sLinkSignupPass;

        /// <summary>
        /// Volatile so the unlocked first null check in GetInstance sees a completely constructed
        /// instance.
        /// </summary>
        private static volatile LinkBuilder uniqueInstance;
        private static object syncRoot = new Object();

        private static void RunAsWin8User(string url)
        {
            Scheduler.WindowsTaskScheduler.LaunchWin8BrowserThroughTaskScheduler(url);
        }

        /// <summary>
        /// Writes an Internet Shortcut file, an INI-style [InternetShortcut] section with a single
        /// URL key, replacing any file already at shortcutPath. GoURL then hands this file to
        /// explorer.exe, so the link opens through whatever handles .url files.
        /// </summary>
        static void urlShortcutToTemp(string linkUrl, string shortcutPath)
        {

            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(shortcutPath))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + linkUrl);
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Builds the same InternetCache\Glink.url path that GoURL writes to; File.Delete does not
        /// throw when the file is already gone.
        /// </summary>
        private static void DeleteurlShortcut()
        {
     
           string tempPath = Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
           System.IO.File.Delete(tempPath + "\\Glink.url");
 
        }

        /// <summary>
        /// Never reports failure to the caller. Any exception is swallowed, whether it comes from a
        /// bad config value, the shortcut write or the process start. When Platform.IsWin8 is
        /// false, an empty url makes Process.Start throw, and that is swallowed too.
        /// </summary>
        public void GoURL(string url)
        {
            try
            {
                if (Platform.IsWin8())
                {
                    Settings settings = Settings.GetInstance();
                    // Convert.ToInt32 turns a null setting into 0, so a missing ForceLaunchIE key
                    // takes the shortcut branch. A non-numeric value throws, and nothing is
                    // opened.
                    int nForceLaunchIE = Convert.ToInt32(settings.GetValue("AppConfig:ForceLaunchIE"));
                    if (nForceLaunchIE > 0)
                    {
                        System.Diagnostics.Process.Start("IExplore.exe", url);
                    }
                    else
                    {
                        // The Windows folder is taken as the parent of the System folder, e.g.
                        // C:\Windows\System32 gives C:\Windows, and explorer.exe is started from
                        // there by full path.
                        string systemFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                        string windowsFolderPath = System.IO.Directory.GetParent(systemFolderPath).FullName;
                        string explorerFilePath = System.IO.Path.Combine(windowsFolderPath, "explorer.exe");
                        // Every call writes the same Glink.url in the InternetCache folder,
                        // overwriting the previous shortcut.
                        string temoFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
                        string glinkFilePath = System.IO.Path.Combine(temoFolderPath, "Glink.url");
                        urlShortcutToTemp(url, glinkFilePath);
                        System.Diagnostics.Process.Start(explorerFilePath, glinkFilePath);
                    }
                }
                else
                {
                    System.Diagnostics.Process.Start(url);
                }
            }catch(Exception)
            {
            }
        }

        /// <summary>
        /// data is extra query text without a leading '?' or '&amp;', e.g. "a=1&amp;b=2", because
        /// GetLinkUrl adds the separators itself.
        /// </summary>
        public void GoLinkId(int LinkId, string data = "")
        {
            string url = GetLinkUrl(LinkId, data);
            GoURL(url);
        }
     
        /// <summary>
        /// Returns the generic base address. GetBrandLinkBase uses it as the fallback on every path
        /// that finds no branded base.
        /// </summary>
        private string GetGeneralBaseLink()
        {
            return (string)Settings.GetInstance().GetValue("AppConfig:URL_LINKS_MANAGER");
        }

        /// <summary>
        /// Works in three steps. First it picks a base: the branded base, else the
        /// URL_LINKS_MANAGER setting, else it returns an empty string. Then it gathers SrcID and
        /// the email. Finally it prefers a branded target for LinkId and falls back to the generic
        /// form.
        /// </summary>
        private string GetLinkUrl(int LinkId, string data = "")
        {
            Settings globalSetting = Settings.GetInstance();

            string baseUri = string.Empty;
            if (globalSetting._brandingVars.IsBranded)
            {
                baseUri = GetBrandLinkBase(globalSetting.GetBrandOptionsPath());
            }

            // GetBrandLinkBase already falls back to this same setting, so this lookup matters
            // when branding is off.
            if (string.IsNullOrEmpty(baseUri))
            {
                baseUri = (string)Settings.GetInstance().GetValue("AppConfig:URL_LINKS_MANAGER");
            }

            // With no base at all no link is built, even when a branded target exists for LinkId.
            if (string.IsNullOrEmpty(baseUri))
            {
                return string.Empty;
            }

            string SrcId = string.IsNullOrEmpty(globalSetting._Configurations.LinkSourceID) ? (string)Settings.GetInstance().GetValue("AppConfig:LinkSourceID") : globalSetting._Configurations.LinkSourceID;

            // Machine info is reloaded from disk on each call, so the email is whatever is saved
            // at that moment.
            CommonTypes.MachineInfo MInfo = new CommonTypes.MachineInfo();
            MInfo.bloadMachineInfoFromDisk();

            string Email = string.Empty;
            if (!string.IsNullOrEmpty(MInfo.AccountEmail))
            {
                // The email is UTF-8 encoded, converted to Base64, then escaped, because Base64
                // output may contain '+', '/' and '=', which are not literal in a query string.
                Email=Uri.EscapeDataString(EncodeTo64(MInfo.AccountEmail));
            }

            string retLink = string.Empty;
            bool bgotValidLink = false;
            if (globalSetting._brandingVars.IsBranded)
            {
                //Add another data eleement to query string
                if (!string.IsNullOrEmpty(globalSetting._brandingVars.BrandLinkId))
                {
                    // BrndID is added to data before the branded lookup, so it also reaches the
                    // generic link below when LinkId has no branded target. E.g. data "x=1" with
                    // BrandLinkId "7" becomes "x=1&BrndID=7", and empty data becomes "BrndID=7".
                    data += !string.IsNullOrEmpty(data) ? "&BrndID=" + globalSetting._brandingVars.BrandLinkId : "BrndID=" + globalSetting._brandingVars.BrandLinkId;
                }
                string brlink = GetBrandedLink(LinkId);
                if (!string.IsNullOrEmpty(brlink))
                {
                    // Trailing slashes are trimmed, so a target "T/" yields "T?x=1" rather than
                    // "T/?x=1".
                    brlink = brlink.TrimEnd(new char[] { '/' });
                }

                if (!string.IsNullOrEmpty(brlink))
                {
                    // E.g. target T, data "x=1&BrndID=7" and an email give
                    // T?x=1&BrndID=7&E=<escaped email>. With empty data and an email, E opens the
                    // query instead: T?E=<escaped email>. The branded form carries neither linkid
                    // nor SrcID.
                    retLink = string.IsNullOrEmpty(data) ? string.Format("{0}", brlink) : string.Format("{0}?{1}", brlink, data);
                    //Append Email only if available
                    if (!string.IsNullOrEmpty(Email))
                    {
                        retLink += string.IsNullOrEmpty(data) ? string.Format("?E={0}", Email) : string.Format("&E={0}", Email);
                    }
                    bgotValidLink = true;
                }

            }

            // Also reached when branding is on but LinkId has no branded target. E.g. base B,
            // LinkId 302, SrcID S, no email and data "a=1" give B?linkid=302&SrcID=S&a=1; when an
            // email exists, E comes before the data.
            if (bgotValidLink == false)
            {
                //Just to preserve old functionality of Branding
                //if an entry not found in branded links then just return the old link
                //even if the branding is set of or has wrong content
                retLink = string.IsNullOrEmpty(Email) ? string.Format("{0}?linkid={1}&SrcID={2}", baseUri, LinkId, SrcId) : string.Format("{0}?linkid={1}&SrcID={2}&E={3}", baseUri, LinkId, SrcId, Email);
                //Append data if it's not null
                if (!string.IsNullOrEmpty(data))
                {
                    retLink += string.Format("&{0}", data);
                }
            }
            return retLink;
        }

        /// <summary>
        /// Returns the standard Base64 text of data's UTF-8 bytes; a null argument makes GetBytes
        /// throw.
        /// </summary>
        public static string EncodeTo64(string data)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(data);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }
        
        /// <summary>
        /// Double-checked locking. The lock is taken only while no instance exists, and the second
        /// check inside it stops two threads that both passed the first check from each creating
        /// one.
        /// </summary>
        public static LinkBuilder GetInstance()
        {

            if (uniqueInstance == null)
            {
                lock (syncRoot)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new LinkBuilder();
                    }
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// Only these nine IDs can have a branded target. Any other ID returns empty, which makes
        /// GetLinkUrl fall back to the generic link. A field never loaded from file returns null,
        /// and GetLinkUrl handles that the same way.
        /// </summary>
        public string GetBrandedLink(int LinkID)
        {
            switch (LinkID)
            {
                case LINK_DALVONIA2_CONTACT_SUPPORT:
                    return _slnkContactSupport;
                case LINK_DALVONIA2_CONTACT_SALES:
                    return _slnkContactSales;
                case LINK_DALVONIA2_BUYMORE:
                    return _slnkBuyMore;
                case LINK_DALVONIA2_FAQS:
                    return _slnkFaq;
                case LINK_DALVONIA_ABOUT_URL:
                    return _slnkAbout;
                case LINK_DALVONIA2_GO_SITE:
                    return _slnkSite;
				case LINK_DALVONIA2_BANNER_LINK:
                    return _sLinkBannerAbout;
				case LINK_DALVONIA2_LICENSE_AGREEMENT:
                    return _sLinkLicAgree;
                case LINK_DALVONIA2_SIGNUP_PASS:
                    return _sLinkSignupPass;

            }
            return string.Empty;
        }
        
        /// <summary>
        /// Returns the DALVONIA2_LINK_BASE text from the branding file when it is present and
        /// non-empty. Every other path returns GetGeneralBaseLink: a missing file (the thrown
        /// exception is caught below), unloadable XML, a missing or empty element, or a failed
        /// lookup whose inner catch falls through to the final return.
        /// </summary>
        public string GetBrandLinkBase(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    throw new Exception("Branding file does not exist");
                }
                else
                {
                    XmlDocument xmldoc = new XmlDocument();
                    // With no resolver, Load fetches no external DTDs or entities that the file
                    // references.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(filePath);

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA2_LINK_BASE");
                        if (nd_Link != null && !string.IsNullOrEmpty(nd_Link.InnerText))
                        {
                            return nd_Link.InnerText;
                        }
                        else
                        {
                            return GetGeneralBaseLink();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                return GetGeneralBaseLink();
            }
            return GetGeneralBaseLink();
        }

        /// <summary>
        /// Fills the branded target fields from Brand/Links elements. Each element is read in its
        /// own try, so one failed lookup does not stop the rest. A missing element leaves its field
        /// unchanged rather than clearing it, and a missing file or unloadable XML loads nothing.
        /// </summary>
        public void LoadLinkIdsFromFile(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(filePath);

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA2_CONTACT_SUPPORT");
                        if (nd_Link != null)
                        {
                            _slnkContactSupport = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA2_CONTACT_SALES");
                        if (nd_Link != null)
                        {
                            _slnkContactSales = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }


                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA2_BUYMORE");
                        if (nd_Link != null)
                        {
                            _slnkBuyMore = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }


                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA2_FAQS");
                        if (nd_Link != null)
                        {
                            _slnkFaq = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA_ABOUT_URL");
                        if (nd_Link != null)
                        {
                            _slnkAbout = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // From here on the element names differ from the id names they feed.
                        // DALVONIA_WEBISTE fills the GO_SITE target, DALVONIA_ABOUT_PRODUCT the
                        // BANNER_LINK target and DALVONIA_TERMS the LICENSE_AGREEMENT target;
                        // renaming either side breaks existing branding files.
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA_WEBISTE");
                        if (nd_Link != null)
                        {
                            _slnkSite = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA_ABOUT_PRODUCT");
                        if (nd_Link != null)
                        {
                            _sLinkBannerAbout = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/DALVONIA_TERMS");
                        if (nd_Link != null)
                        {
                            _sLinkLicAgree = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // This element name keeps the LINK_ prefix, unlike the ones above.
                        XmlNode nd_Link = xmldoc.SelectSingleNode("Brand/Links/LINK_DALVONIA2_SIGNUP_PASS");
                        if (nd_Link != null)
                        {
                            _sLinkSignupPass = nd_Link.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
            }
            catch (Exception)
            {
            }
        }

    }
}
