/*
 * Turns a web address into a search scope and collects the images on that page as web results.
 * WebSiteProvider.GetFolder wraps an accepted address in a WebSite scope, and NewSearch creates a
 * WebSiteSearch for that scope. OnSearch downloads the raw page source and starts an STA thread
 * that renders the page in a WebBrowser to capture the body after scripts run. It scans the raw
 * source for img tags, waits up to ten seconds for the rendered markup, and then scans that as
 * well. Both scans share one list of URLs, so an image found in both is added only once.
 */
using Cyrofen.Utilities;
using Providers;
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Collections.Generic;

namespace SearchWeb
{
    // Represents the searchscope of the provider 
    class WebSite : ISearchFolder
    {
        #region Constructor
        /// <summary>
        /// The path is stored unchanged, and Title, FullDisplayName and ToString all return it.
        /// </summary>
        public WebSite(string path)
        {
            this.Path = path;
        }
        #endregion

        #region ISearchFolder interface

        public string Title
        {
            get
            { 
                return Path;
            }
            // The setter discards the assigned value, so Title always reflects Path.
            set
            {

            }
        }

        public string FullDisplayName
        {
            get
            {
                return Path;
            }
        }

        public string Path
        {
            get;
            private set;
        }

        public object Icon
        {
            get { return null; }
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// A site scope is a single page, so it reports no children, Subfolders and FindSubfolder
        /// return null, and nothing is loaded on demand.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return false;
            }
        }

        public bool LoadChildrenOnDemand
        {
            get
            {
                return false;
            }
        }

        public bool AreChildrenLoaded
        {
            get
            {
                return false;
            }
        }

        public SearchList<ISearchFolder> Subfolders
        {
            get
            {
                return null;
            }
        }

        public bool CanAcceptFileDrops
        {
            get
            {
                return false;
            }
        }

        public bool CanAcceptFolderDrops
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The scope accepts no drops and has no manipulator, so it cannot be changed through the
        /// folder interface.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public ISearchFolder FindSubfolder(string path)
        {
            return null;
        }

        public ISearchFolderManipulator Manipulator
        {
            get
            {
                return null;
            }
        }



        public ISearchResultItem SearchResultItem
        {
            get
            {
                return null;
            }
        }

        public bool CanInvert
        {
            get
            {
                return false;
            }
        }
        #endregion
    }

    public class WebSiteProvider : BaseWebProvider
    {
        public WebSiteProvider()
            : base()
        {
        }

        /// <summary>
        /// A new Guid object is built on each call but always with the same value, so the
        /// provider's identity is stable.
        /// </summary>
        public override Guid Guid
        {
            get { return new Guid("BD7340F8-7EC1-401E-A806-356729BD5D0B"); }
        }

        public override bool IsDefaultChecked
        {
            get
            {
                return false;
            }
        }

        public override bool IsLibrary
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Availability depends only on the connectivity monitor singleton, not on whether any
        /// particular site can be reached.
        /// </summary>
        public override bool CheckAvailability()
        {
            return InternetMonitor.GetInstance().IsInternetConnected;
        }

        public override ISearch NewSearch(ISearchFolder searchScope)
        {
            return new WebSiteSearch(this, searchScope);
        }

        /// <summary>
        /// Non-web paths return null, so this provider only claims scopes that IsWebAddress
        /// accepts.
        /// </summary>
        public override ISearchFolder GetFolder(string path)
        {
            if (FileUtils.IsWebAddress(path))
            {
                return new WebSite(path);
            }
            return null;
        }
    }

    public class WebSiteSearch : ThreadedSearch
    {
        //We used this address to do every search of web image
        private Uri m_Url = null;
        /// <summary>
        /// Written by LoadHTML on its own thread and read by OnSearch after the wait; it stays null
        /// if rendering throws or the navigation is canceled.
        /// </summary>
        private string m_FullHTML = null;
        /// <summary>
        /// Set to true only as the last step of LoadHTML, whether or not it succeeded, which is
        /// what ends the wait loop in OnSearch.
        /// </summary>
        private bool m_bReadFullHTMLComplete = false;

        public WebSiteSearch(IProvider provider, ISearchFolder searchScope)
        {
            Provider = provider;
            // The Uri constructor throws if the scope path is not an absolute URI; m_Url is also
            // the base used to resolve relative image sources.
            m_Url = new Uri(searchScope.Path);
            Keywords = searchScope.Path;   //remember the real keywords.
        }

        public IProvider Provider
        {
            get;
            private set;
        }

        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            //if AssetList doesn't contains AssetType.web, don't search from this provider.
            bool bGetSearchResult = AssetFilterList.Contains(AssetType.web);
            // Nothing is produced unless the caller's asset filter includes web items.
            if (!bGetSearchResult)
            {
                return;
            }

            if (CancellationPending)
                return;

            string strHTMLSource = "";
            try
            {
                // Any network or HTTP failure ends the search here, before the browser thread is
                // started. The body is decoded as UTF-8 regardless of what the response declares.
                WebRequest req = WebRequest.Create(m_Url);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    strHTMLSource = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return;
            }

            // The flag is reset before the thread starts, so the wait below cannot see a true
            // value left from an earlier run.
            m_bReadFullHTMLComplete = false;
            Thread t = new Thread(() => { LoadHTML(); });
            // The WebBrowser control needs a single-threaded apartment, which is why the rendering
            // runs on a dedicated thread instead of this worker.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            List<string> urlsAdded = new List<string>();
            // The raw source is scanned while the browser renders in parallel, so static images
            // are collected without waiting for the render.
            StartSearch(strHTMLSource, urlsAdded);

            //Waiting for reading full HTML from the web section
            int nTickCount = Environment.TickCount;
            // The loop checks the flag repeatedly for at most 10000 ms. LoadHTML stops navigation
            // after about 5000 ms, so it normally finishes well within this limit.
            while (!m_bReadFullHTMLComplete)
            {
                if (Environment.TickCount - nTickCount > 10000)
                {
                    break;
                }
            }

            // After a timeout or a failed render, m_FullHTML can still be null and only the raw
            // scan counts. Otherwise the rendered markup can add images inserted by scripts, and
            // urlsAdded skips those already taken.
            if (m_FullHTML != null)
            {
                StartSearch(m_FullHTML, urlsAdded);
            }

            Progress = 100;
        }

        private void LoadHTML()
        {
            // DoEvents pumps this thread's messages, and the control needs them to make progress
            // on the navigation.
            WebBrowser browser = new WebBrowser();
            try
            {
                browser.Navigate(m_Url);

                int nTickCount = Environment.TickCount;
                do
                {
                    System.Windows.Forms.Application.DoEvents();

                    // If 5 seconds past before the page has finished loading,
                    // kill the whole shebang
                    if (Environment.TickCount - nTickCount > 5000)
                    {
                        browser.Stop();
                        break;
                    }

                } while (browser.ReadyState != WebBrowserReadyState.Complete);

                //check if the navigation is failed .
                if (browser.Document.Title != "Navigation Canceled")
                {
                    // Only the body's inner HTML is kept, so img tags outside the body are not
                    // seen in the second scan. Exceptions such as a missing Document or Body are
                    // swallowed and leave m_FullHTML null.
                    m_FullHTML = browser.Document.Body.InnerHtml;
                }
            }
            catch (System.Exception)
            {
            }

            browser.Dispose();

            // Set after the browser is disposed, so OnSearch resumes only once this thread has
            // finished with the control.
            m_bReadFullHTMLComplete = true;
        }

        private void StartSearch(string strHTML, List<string> urlsAdded)
        {
            // The lazy match runs from "<img" to the first ">", so a ">" inside an attribute value
            // cuts the tag short. IgnoreCase also catches "<IMG".
            Regex imgPattern = new Regex("<img.*?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Match m = imgPattern.Match(strHTML);

            int nResultsAdded = 0;
            // nResultsAdded is local to each call, so the raw scan and the rendered scan can each
            // add up to MaxNumResultsToGet items.
            while (m.Success && nResultsAdded < MaxNumResultsToGet)
            {
                try
                {
                    if (CancellationPending)
                        return;

                    // Splitting on double quotes puts each attribute name at the end of one piece
                    // and its value in the next. For example, <img src="a/b.jpg" alt="Cat"> gives
                    // "<img src=", "a/b.jpg", " alt=", "Cat", ">". Single-quoted or unquoted
                    // values are not recognized.
                    string[] matchUrlParts = m.ToString().Split('"');

                    string textNameMatch = "";          //from alt
                    string textURLMatch = "";
                    string textThumbURLMatch = "";           //thumb url when search from google image
                    string textClassMatch = "";         //from class
                    string textIDMatch = "";            //from id
                    string textWidth = "";                  //from width
                    string textHeight = "";             //from height

                    for (int j = 0; j < matchUrlParts.Length; j++)
                    {
                        //name
                        if (matchUrlParts[j].EndsWith("alt=") && j + 1 < matchUrlParts.Length)
                        {
                            // alt, class and id are checked as one chain, and src, thumb, width
                            // and height only in the else branch. Because the tests use EndsWith,
                            // a name like "data-id=" also matches id.
                            textNameMatch = matchUrlParts[j + 1];
                        }
                        else if (matchUrlParts[j].EndsWith("class=") && j + 1 < matchUrlParts.Length)
                        {
                            textClassMatch = matchUrlParts[j + 1];
                        }
                        else if (matchUrlParts[j].EndsWith("id=") && j + 1 < matchUrlParts.Length)
                        {
                            textIDMatch = matchUrlParts[j + 1];
                        }

                        //url
                        //source img url
                        else
                        {
                            if (matchUrlParts[j].EndsWith("src=") && j + 1 < matchUrlParts.Length)
                            {
                                // An absolute address is kept as it is, a protocol-relative one
                                // gets "http:", and anything else is resolved against the page.
                                // For example, src "img/a.jpg" on a page in /gallery/ becomes
                                // /gallery/img/a.jpg on the same host.
                                if (FileUtils.IsWebAddress(matchUrlParts[j + 1]))
                                {
                                    textURLMatch = matchUrlParts[j + 1];
                                }
                                else if (matchUrlParts[j+1].StartsWith("//"))
                                {
                                    textURLMatch = "http:" + matchUrlParts[j + 1];
                                }
                                else
                                {
                                    try
                                    {
                                        // A value that cannot be resolved leaves the URL empty or
                                        // at whatever earlier value it had.
                                        Uri url = new Uri(m_Url, matchUrlParts[j + 1]);
                                        textURLMatch = url.ToString();
                                    }
                                    catch (System.Exception)
                                    {
                                    }
                                }
                            }
                            // thumb is normalized the same way as src, and when both are present
                            // the thumb URL replaces the src URL.
                            if (matchUrlParts[j].EndsWith("thumb=") && j + 1 < matchUrlParts.Length)
                            {
                                if (FileUtils.IsWebAddress(matchUrlParts[j + 1]))
                                {
                                    textThumbURLMatch = matchUrlParts[j + 1];
                                }
                                else if (matchUrlParts[j+1].StartsWith("//"))
                                {
                                    textThumbURLMatch = "http:" + matchUrlParts[j+1];
                                }
                                else
                                {
                                    try
                                    {
                                        Uri url = new Uri(m_Url, matchUrlParts[j + 1]);
                                        textThumbURLMatch = url.ToString();
                                    }
                                    catch (System.Exception)
                                    {
                                    }
                                }
                            }
                            // width and height are kept as raw strings and only compared with "1"
                            // later, to drop one-pixel images.
                            if (matchUrlParts[j].EndsWith("width=") && j + 1 < matchUrlParts.Length)
                            {
                                textWidth = matchUrlParts[j + 1];
                            }
                            if (matchUrlParts[j].EndsWith("height=") && j + 1 < matchUrlParts.Length)
                            {
                                textHeight = matchUrlParts[j + 1];
                            }
                        }
                    }

                    //url
                    if (textThumbURLMatch != "")
                        textURLMatch = textThumbURLMatch;

                    //name
                    if (textNameMatch == "")
                        textNameMatch = textIDMatch;

                    // The name falls back from alt to id, then to class, and becomes null when all
                    // three are empty.
                    if (textNameMatch == "")
                        textNameMatch = textClassMatch;

                    if (textNameMatch == "")
                        textNameMatch = null;

                    //display name
                    string displayName = Path.GetFileName(textURLMatch);
                    // The query string is cut from the display name, so ".../pic.jpg?w=200" gives
                    // "pic.jpg".
                    int iPos = displayName.IndexOf('?');
                    if (iPos >= 0)
                    {
                        displayName = displayName.Remove(iPos);
                    }

                    //here we guess the web page is picture always.
                    if (textURLMatch != "" && !urlsAdded.Contains(textURLMatch) &&
                        textWidth != "1" && textHeight != "1" &&
                        (textURLMatch.Contains(".jpg") || textURLMatch.Contains(".png") || textURLMatch.Contains(".gif") || textURLMatch.Contains(".bmp")))
                    {
                        // An item is accepted only if its URL is not empty and not already taken
                        // by either scan, and neither dimension is exactly "1". Its URL must also
                        // contain ".jpg", ".png", ".gif" or ".bmp" anywhere, including the query,
                        // with case-sensitive matching, so ".JPG" is rejected.
                        urlsAdded.Add(textURLMatch);


                        // Each item gets a fresh random id, and the same resolved URL fills all
                        // four URL arguments.
                        WebItem webItem = new WebItem(Provider, Guid.NewGuid().ToString(), displayName,
                            AssetType.web, 
                            textNameMatch, textURLMatch, textURLMatch,
                            textURLMatch, textURLMatch,true);

                        Results.Add(new WebItemViewModel(Provider, webItem));

                        ++nResultsAdded;
                    }
                }
                catch (System.Exception)
                {

                }

                // An exception while parsing one tag is swallowed, and the scan moves on to the
                // next match, so a single bad tag only loses that image.
                m = m.NextMatch();
            }
        }

    }
}
