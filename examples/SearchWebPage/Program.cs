/*
 * Runs one picture search over a web page from the command line and prints one tab-separated line
 * per picture, then the count. Any check that fails before the search (argument count,
 * availability, scope) writes to standard error and returns 1. A successful run returns 0.
 */
using Providers;
using System;
using System.Threading;

namespace SearchWebPage
{
    // Does the host application's part: loads the provider, opens a web address as the scope,
    // runs one search and prints its pictures.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SearchWebPage.exe <web address>");
                return 1;
            }

            SearchWeb.WebSiteProvider provider = new SearchWeb.WebSiteProvider();
            if (!provider.CheckAvailability())
            {
                Console.Error.WriteLine("The provider is not available: no network connection.");
                return 1;
            }

            ISearchFolder scope = provider.GetFolder(args[0]);
            if (scope == null)
            {
                Console.Error.WriteLine("Not a web address: " + args[0]);
                return 1;
            }

            ISearch search = provider.NewSearch(scope);
            // The search lists nothing unless web assets are in the filter.
            search.AssetFilterList.Add(AssetType.web);
            search.Start();
            // Start returns at once because the work runs on a background worker, so Results is
            // read only after IsBusy turns false.
            while (search.IsBusy)
            {
                Thread.Sleep(100);
            }

            foreach (WebItemViewModel result in search.Results)
            {
                // A picture without a name prints "-".
                Console.WriteLine("{0}\t{1}\t{2}", result.Item.DisplayName, result.Item.Name ?? "-", result.Item.Url);
            }
            Console.WriteLine("{0} pictures", search.Results.Count);
            return 0;
        }
    }
}
