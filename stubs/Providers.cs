// Stand-in for the provider SDK of the desktop application that loads search providers,
// which is not available here: only the members that the provider, the example and the
// tests call.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Providers
{
    public enum AssetType
    {
        web
    }

    public class SearchList<T> : List<T>
    {
    }

    public interface ISearchFolderManipulator
    {
    }

    public interface ISearchResultItem
    {
    }

    public interface ISearchFolder
    {
        string Title { get; set; }
        string FullDisplayName { get; }
        string Path { get; }
        object Icon { get; }
        bool HasChildren { get; }
        bool LoadChildrenOnDemand { get; }
        bool AreChildrenLoaded { get; }
        SearchList<ISearchFolder> Subfolders { get; }
        bool CanAcceptFileDrops { get; }
        bool CanAcceptFolderDrops { get; }
        bool IsReadOnly { get; }
        ISearchFolder FindSubfolder(string path);
        ISearchFolderManipulator Manipulator { get; }
        ISearchResultItem SearchResultItem { get; }
        bool CanInvert { get; }
    }

    public interface IProvider
    {
        Guid Guid { get; }
        bool IsDefaultChecked { get; }
        bool IsLibrary { get; }
        bool CheckAvailability();
        ISearch NewSearch(ISearchFolder searchScope);
        ISearchFolder GetFolder(string path);
    }

    public abstract class BaseWebProvider : IProvider
    {
        public abstract Guid Guid { get; }
        public abstract bool IsDefaultChecked { get; }
        public abstract bool IsLibrary { get; }
        public abstract bool CheckAvailability();
        public abstract ISearch NewSearch(ISearchFolder searchScope);
        public abstract ISearchFolder GetFolder(string path);
    }

    public interface ISearch
    {
        List<AssetType> AssetFilterList { get; }
        SearchList<ISearchResultItem> Results { get; }
        void Start();
        void Cancel();
        bool IsBusy { get; }
    }

    /// <summary>
    /// A search that runs OnSearch on a background worker.
    /// </summary>
    public abstract class ThreadedSearch : ISearch
    {
        private readonly BackgroundWorker m_Worker = new BackgroundWorker();
        private readonly List<AssetType> m_AssetFilterList = new List<AssetType>();
        private readonly SearchList<ISearchResultItem> m_Results = new SearchList<ISearchResultItem>();

        #region Constructor
        protected ThreadedSearch()
        {
            MaxNumResultsToGet = 100;
            m_Worker.WorkerSupportsCancellation = true;
            m_Worker.DoWork += OnSearch;
        }
        #endregion

        public abstract void OnSearch(object sender, DoWorkEventArgs e);

        public List<AssetType> AssetFilterList
        {
            get { return m_AssetFilterList; }
        }

        public SearchList<ISearchResultItem> Results
        {
            get { return m_Results; }
        }

        public string Keywords
        {
            get;
            protected set;
        }

        public int Progress
        {
            get;
            protected set;
        }

        public int MaxNumResultsToGet
        {
            get;
            set;
        }

        public bool IsBusy
        {
            get { return m_Worker.IsBusy; }
        }

        protected bool CancellationPending
        {
            get { return m_Worker.CancellationPending; }
        }

        public void Start()
        {
            m_Worker.RunWorkerAsync();
        }

        public void Cancel()
        {
            m_Worker.CancelAsync();
        }
    }

    public class WebItem
    {
        public WebItem(IProvider provider, string id, string displayName, AssetType assetType, string name,
            string url, string thumbnailUrl, string previewUrl, string largeUrl, bool isImage)
        {
            Provider = provider;
            Id = id;
            DisplayName = displayName;
            AssetType = assetType;
            Name = name;
            Url = url;
            ThumbnailUrl = thumbnailUrl;
            PreviewUrl = previewUrl;
            LargeUrl = largeUrl;
            IsImage = isImage;
        }

        public IProvider Provider
        {
            get;
            private set;
        }

        public string Id
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            private set;
        }

        public AssetType AssetType
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Url
        {
            get;
            private set;
        }

        public string ThumbnailUrl
        {
            get;
            private set;
        }

        public string PreviewUrl
        {
            get;
            private set;
        }

        public string LargeUrl
        {
            get;
            private set;
        }

        public bool IsImage
        {
            get;
            private set;
        }
    }

    public class WebItemViewModel : ISearchResultItem
    {
        public WebItemViewModel(IProvider provider, WebItem item)
        {
            Provider = provider;
            Item = item;
        }

        public IProvider Provider
        {
            get;
            private set;
        }

        public WebItem Item
        {
            get;
            private set;
        }
    }
}
