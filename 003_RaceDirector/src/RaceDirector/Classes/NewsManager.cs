using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Wpf.Ui.Input;

namespace RaceDirector.Classes;

public static class NewsManager
{
    public class NewsList
    {
        public string name { get; set; }
        public List<Items> items { get; set; }
    }

    public class Items
    {
        public string text { get; set; }
        public string link { get; set; }
        
        /// <summary>
        /// Indicates if this is a software update notification (special display)
        /// </summary>
        public bool IsUpdateNotification { get; set; } = false;
    }
    private static readonly string NewsPath = "https://news.example/srd/news.json";

/// <summary>
    /// Raised when a static property changes.
    /// </summary>
    public static event PropertyChangedEventHandler StaticPropertyChanged;
    
    private static void OnStaticPropertyChanged([CallerMemberName] string propertyName = null)
    {
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
    }
    
    private static List<Items> _news;
    public static List<Items> News
    {
        get => _news;
        private set
        {
            _news = value;
            OnStaticPropertyChanged();
        }
    }
    
    /// <summary>
    /// Software update notification banner (null if no update available)
    /// </summary>
    private static Items _updateNotification;
    public static Items UpdateNotification
    {
        get => _updateNotification;
        private set
        {
            _updateNotification = value;
            OnStaticPropertyChanged();
        }
    }
    
    /// <summary>
    /// Footer text when software update is available
    /// </summary>
    private static string _updateFooterText;
    public static string UpdateFooterText
    {
        get => _updateFooterText;
        private set
        {
            _updateFooterText = value;
            OnStaticPropertyChanged();
        }
    }

    /// <summary>
    /// Load bulletin news from remote JSON
    /// </summary>
    public static async Task LoadNews()
    {
        using HttpClient client = new();

        try
        {
            string jsonData = await client.GetStringAsync(NewsPath);
            NewsList newsList = JsonConvert.DeserializeObject<NewsList>(jsonData);
            News = newsList.items;
        }
        catch (Exception e)
        {
            Logging.Error(e.ToString());
        }
    }
    
    /// <summary>
    /// Add software update notification banner
    /// </summary>
    public static void AddUpdateNotification(Version latestVersion)
    {
        if (News == null)
        {
            News = new List<Items>();
        }
        
        // Skip if an update notification is already present
        if (News.Any(n => n.IsUpdateNotification))
        {
            return;
        }
        
        Items updateItem = new()
        {
            text = $"Software update available: v{latestVersion.Major}.{latestVersion.Minor}.{latestVersion.Build}",
            link = "https://updates.example/pages/racedirector-update",
            IsUpdateNotification = true
        };
        
        News.Insert(0, updateItem);
        OnStaticPropertyChanged(nameof(News));
        UpdateNotification = updateItem;
        
        // Set footer text
        UpdateFooterText = FooterText(latestVersion);
    }
    
    /// <summary>
    /// Resets all published state to defaults (News=null, footer clear). Used by tests that
    /// exercise the update-notification path and need to restore the shared state.
    /// </summary>
    internal static void ResetForTests()
    {
        News = null;
        UpdateNotification = null;
        UpdateFooterText = null;
    }

    /// <summary>
    /// Formats the string AddUpdateNotification puts in the footer.
    /// </summary>
    internal static string FooterText(Version latestVersion) =>
        $"RaceDirector v{latestVersion.Major}.{latestVersion.Minor}.{latestVersion.Build} is available, click here to download";

    private static void NewsClicked(Items items)
    {
        if (!string.IsNullOrWhiteSpace(items.link)
            && Uri.TryCreate(items.link, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    
    /// <summary>
    /// Command that handles item selection
    /// </summary>
    public static RelayCommand<Items> NewsSelected { get; set; } = new(NewsClicked);
}
