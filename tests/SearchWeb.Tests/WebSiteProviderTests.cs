/*
 * Tests the web-site provider end to end against a local HttpListener that returns one fixed page
 * for every path. Each search test serves the page and opens address + "dir/page.html" as the
 * scope. It then runs the search to completion by polling IsBusy and reads the WebItems out of the
 * results. The tests cover which img tags become pictures and how their addresses and names are
 * derived, along with scope checks, availability, the asset filter, an unreachable page, the
 * result cap and cancellation.
 */
using Providers;
using SearchWeb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SearchWeb.Tests
{
    public class WebSiteProviderTests
    {
        /// <summary>
        /// Nine img tags, of which ListsThePicturesOfAPage expects five. The 1-pixel width or
        /// height tags, the second img/rel.jpg and logo.svg are not among them.
        /// </summary>
        private const string Page = "<html><body>\n" +
            "<img src=\"http://pics.example/abs.png\" alt=\"absolute\">\n" +
            "<img src=\"img/rel.jpg\" id=\"relid\">\n" +
            "<img src=\"//cdn.example/proto.gif\" class=\"cls\">\n" +
            "<img src=\"a.png\" thumb=\"thumbs/t.png\">\n" +
            "<img src=\"q.bmp?size=2\">\n" +
            "<img src=\"pixel.gif\" width=\"1\">\n" +
            "<img src=\"tall.gif\" height=\"1\">\n" +
            "<img src=\"img/rel.jpg\" alt=\"again\">\n" +
            "<img src=\"logo.svg\">\n" +
            "</body></html>";

        private readonly WebSiteProvider m_Provider = new WebSiteProvider();

        #region Helpers

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port; stopping the listener frees it
        /// for the caller.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Serves the page at every path of http://127.0.0.1:port/ until disposed.
        private static HttpListener Serve(string html, out string address)
        {
            // The trailing "/" is needed because HttpListener prefixes must end with a slash.
            address = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // GetContext blocks until a request arrives and throws once the listener is disposed,
            // which ends this thread through the empty catch. Being a background thread, it cannot
            // keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(html);
                        context.Response.ContentType = "text/html";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        // Does what the host does: opens the address as a scope and runs one search over it.
        private ThreadedSearch Search(string address, bool web = true, int max = 100, bool cancel = false)
        {
            // The cast reaches MaxNumResultsToGet and Progress, which ISearch lacks.
            ThreadedSearch search = (ThreadedSearch)m_Provider.NewSearch(m_Provider.GetFolder(address));
            if (web)
            {
                search.AssetFilterList.Add(AssetType.web);
            }
            search.MaxNumResultsToGet = max;
            search.Start();
            if (cancel)
            {
                search.Cancel();
            }
            // There is no timeout; a search that never finishes hangs the test.
            while (search.IsBusy)
            {
                Thread.Sleep(50);
            }
            return search;
        }

        private static List<WebItem> Items(ISearch search)
        {
            return search.Results.Cast<WebItemViewModel>().Select(r => r.Item).ToList();
        }

        private List<WebItem> PicturesOf(string html, bool web = true, int max = 100, bool cancel = false)
        {
            string address;
            using (Serve(html, out address))
            {
                // Putting the page under dir/ shows that relative sources resolve against the
                // page's folder, not the site root.
                return Items(Search(address + "dir/page.html", web, max, cancel));
            }
        }

        #endregion

        [Fact]
        public void ScopeIsAWebAddressOnly()
        {
            ISearchFolder scope = m_Provider.GetFolder("http://127.0.0.1/page.html");
            Assert.Equal("http://127.0.0.1/page.html", scope.Path);
            Assert.Equal("http://127.0.0.1/page.html", scope.Title);
            Assert.True(scope.IsReadOnly);
            Assert.False(scope.HasChildren);

            // A file path and an address without a scheme are both rejected with null.
            Assert.Null(m_Provider.GetFolder("/tmp/page.html"));
            Assert.Null(m_Provider.GetFolder("www.example.com/page.html"));
        }

        [Fact]
        public void AvailabilityFollowsTheConnection()
        {
            // This compares against the same system call at the same moment, so it holds with or
            // without a connection.
            Assert.Equal(NetworkInterface.GetIsNetworkAvailable(), m_Provider.CheckAvailability());
        }

        [Fact]
        public void ListsThePicturesOfAPage()
        {
            string address;
            ThreadedSearch search;
            using (Serve(Page, out address))
            {
                search = Search(address + "dir/page.html");
            }
            List<WebItem> items = Items(search);

            // For example, src="a.png" with thumb="thumbs/t.png" gives t.png, taken from the
            // thumb. "q.bmp?size=2" drops the query from the display name but keeps it in Url.
            Assert.Equal(new[] { "abs.png", "rel.jpg", "proto.gif", "t.png", "q.bmp" },
                items.Select(i => i.DisplayName));
            // Name comes from the tag's alt, id or class. Tags with none of these give null.
            Assert.Equal(new[] { "absolute", "relid", "cls", null, null }, items.Select(i => i.Name));
            Assert.Equal(new[]
                {
                    "http://pics.example/abs.png",
                    address + "dir/img/rel.jpg",
                    "http://cdn.example/proto.gif",
                    address + "dir/thumbs/t.png",
                    address + "dir/q.bmp?size=2"
                }, items.Select(i => i.Url));
            // A completed pass leaves Progress at 100.
            Assert.Equal(100, search.Progress);
        }

        [Fact]
        public void ListsNothingUnlessWebAssetsAreAskedFor()
        {
            Assert.Empty(PicturesOf(Page, web: false));
        }

        [Fact]
        public void APageThatCannotBeFetchedListsNothing()
        {
            // Nothing listens on a fresh free port, so the fetch fails. The search still ends,
            // with an empty result list.
            Assert.Empty(Search("http://127.0.0.1:" + FreePort() + "/page.html").Results);
        }

        [Fact]
        public void MaxNumResultsToGetCapsAPass()
        {
            // A cap of 2 keeps the first two pictures in page order.
            Assert.Equal(new[] { "abs.png", "rel.jpg" }, PicturesOf(Page, max: 2).Select(i => i.DisplayName));
        }

        [Fact]
        public void CancelRightAfterStartListsNothing()
        {
            // Cancel is requested immediately after Start, and the search is expected to end with
            // no results.
            Assert.Empty(PicturesOf(Page, cancel: true));
        }
    }
}
