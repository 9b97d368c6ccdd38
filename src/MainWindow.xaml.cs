/*
 * Drives the launcher's main window. A row of tabs picks the current expansion, and its key
 * (_currentExpansionKey) is the shared state the other methods read to get ExpansionWorker
 * settings, build rail links and service rows, and start, pause or cancel downloads.
 * DownloadManager, TorrentDownloadManager and CdnDownloadManager raise progress and completion
 * events. These are queued onto the dispatcher, update the progress widgets and end in RefreshUI.
 * RefreshUI derives one LauncherState from the managers and the worker, then rebuilds the side
 * widgets and the action bar from it. Two DispatcherTimers poll the server's online count and
 * whether the client is running, and ApplyTheme swaps application-wide brushes per expansion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using FenroTor.Data;
using FenroTor.Data.Modules;
using FenroTor.Models;
using FenroTor.Properties;
using FenroTor.Views;
using Path = System.Windows.Shapes.Path;

namespace FenroTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One static client shared by every window instance for the periodic online-count request
        /// in UpdateTabInfo.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Ticks every ten minutes to refresh the online count; OnClosing stops it.
        /// </summary>
        private DispatcherTimer _onlineTimer;
        /// <summary>
        /// Polls every three seconds whether the current expansion's client process is running.
        /// </summary>
        private DispatcherTimer _clientTimer;
        /// <summary>
        /// Running state seen by the last client poll; the UI is refreshed only when a new poll
        /// disagrees with it.
        /// </summary>
        private bool _lastClientRunning;

        /// <summary>
        /// The order of the calls below matters: each step reads state set by the one before.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Must precede LocalizeUI: it makes the first registry entry the current key, and
            // BuildRail inside LocalizeUI needs that key to find the rail links.
            BuildExpansionTabs();
            LocalizeUI();

            // The first expansion is applied here directly, because its tab was checked before its
            // Checked handler was attached and so raised no event.
            if (ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                ApplyExpansion(_currentExpansionKey, l_Info);
            }

            BuildNewsCards();

            // Subscribed after the first ApplyExpansion; each handler queues its work onto the
            // dispatcher and ends in RefreshUI.
            DownloadManager.Instance.ProgressChanged += OnDownloadProgress;
            DownloadManager.Instance.Completed += OnDownloadCompleted;
            TorrentDownloadManager.Instance.ProgressChanged += OnTorrentProgress;
            TorrentDownloadManager.Instance.Completed += OnTorrentCompleted;
            CdnDownloadManager.Instance.ProgressChanged += OnCdnProgress;
            CdnDownloadManager.Instance.Completed += OnCdnCompleted;

            // Resumes any interrupted torrent or CDN transfer without awaiting it; the progress
            // events that follow drive the UI.
            TorrentDownloadManager.Instance.ResumeAsync();
            CdnDownloadManager.Instance.ResumeAsync();

            // The online count is fetched at once, then on every timer tick.
            StartTabInfoTimer();
            StartClientTimer();
        }

        /// <summary>
        /// async void override, so the close is cancelled before the await and requested again
        /// after it.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs p_CancelEventArgs)
        {
            _onlineTimer?.Stop();

            // While a torrent transfers, the close is cancelled, the transfer stopped and Close
            // called again. That call re-enters OnClosing, which then checks the CDN manager or
            // lets the window close.
            if (TorrentDownloadManager.Instance.IsDownloading)
            {
                p_CancelEventArgs.Cancel = true;
                await TorrentDownloadManager.Instance.StopAsync();
                Close();
                return;
            }

            // Same pattern for a CDN transfer, reached on the re-entered call once no torrent is
            // downloading.
            if (CdnDownloadManager.Instance.IsDownloading)
            {
                p_CancelEventArgs.Cancel = true;
                await CdnDownloadManager.Instance.StopAsync();
                Close();
                return;
            }

            base.OnClosing(p_CancelEventArgs);
        }

        /// <summary>
        /// Registry key of the selected expansion. It stays empty until BuildExpansionTabs runs,
        /// and each lookup by it returns early when the key isn't found.
        /// </summary>
        private string _currentExpansionKey = string.Empty;
        /// <summary>
        /// Folder whose size DiskUsageText shows or is computing. Setting it to empty forces the
        /// next Ready refresh to count again.
        /// </summary>
        private string _diskUsageFolder = string.Empty;
        
        /// <summary>
        /// Sets every static label from its localization key. OpenSettings reruns it after the
        /// dialog closes, so the labels pick up whatever the dialog changed.
        /// </summary>
        private void LocalizeUI()
        {
            HeroKicker.Text = Localization.GetLocalizedStr("MwHeroKicker");

            NewsTitleText.Text = Localization.GetLocalizedStr("MwNewsTitle");
            AllNewsLink.Text = Localization.GetLocalizedStr("MwAllNews");

            ClientPanelLabel.Text = Localization.GetLocalizedStr("MwPanelClient");
            ClientLangLabel.Text = Localization.GetLocalizedStr("MwOptClientLang");
            DiskUsageLabel.Text = Localization.GetLocalizedStr("MwDiskUsage");
            BrowseButton.Content = Localization.GetLocalizedStr("MwOptBrowse");

            InstallPanelLabel.Text = Localization.GetLocalizedStr("MwPanelInstall");
            InstallHintText.Text = Localization.GetLocalizedStr("MwInstallHint");
            SelectFolderButton.Content = Localization.GetLocalizedStr("MwSelectFolder");
            DownloadSizeLabel.Text = Localization.GetLocalizedStr("MwDownloadSize");
            
            SeedingPanelLabel.Text = Localization.GetLocalizedStr("MwPanelSeeding");
            SeedsLabel.Text = Localization.GetLocalizedStr("MwSeeds");
            PeersLabel.Text = Localization.GetLocalizedStr("MwPeers");
            SpeedLimitLabel.Text = Localization.GetLocalizedStr("MwSpeedLimit");

            ServicePanelLabel.Text = Localization.GetLocalizedStr("MwPanelService");

            CancelDownloadButton.ToolTip = Localization.GetLocalizedStr("MwCancelTooltip");

            // The rail is rebuilt here as well because its button labels are localized.
            BuildRail();
        }

        // Rail is icon + label vertical buttons
        private void BuildRail()
        {
            // Cleared first, so repeated calls on a language change or a tab switch never
            // duplicate buttons.
            RailLinksPanel.Children.Clear();

            if (!ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                return;
            }

            // AddRailLink skips any link whose URL is empty, so an expansion shows only the links
            // it defines.
            AddRailLink("MwRailSite", "IconGlobe", l_Info.SiteUrl);
            AddRailLink("MwRailAccount", "IconUser", l_Info.AccountUrl);
            AddRailLink("MwRailForum", "IconChat", l_Info.ForumUrl);
            AddRailLink("MwRailSupport", "IconSupport", l_Info.SupportUrl);

            // The settings button itself stays in place; only its icon and label content is
            // rebuilt.
            RailSettingsButton.Content = BuildRailContent(Localization.GetLocalizedStr("MwRailSettings"), "IconSliders");
        }

        /// <summary>
        /// Builds one rail button. Its URL serves as the tooltip and is opened on click.
        /// </summary>
        private void AddRailLink(string p_LabelKey, string p_IconKey, string p_Url)
        {
            if (string.IsNullOrEmpty(p_Url))
            {
                return;
            }

            Button l_Button = new Button
            {
                Style = (Style)FindResource("RailBtnStyle"),
                Content = BuildRailContent(Localization.GetLocalizedStr(p_LabelKey), p_IconKey),
                ToolTip = p_Url
            };
            l_Button.Click += (p_Sender, p_Args) => OpenUrl(p_Url);

            RailLinksPanel.Children.Add(l_Button);
        }

        /// <summary>
        /// Stacks a 20-unit icon above a 10-point label. No stroke brush is passed, so the icon
        /// takes its colour from the button's Foreground.
        /// </summary>
        private StackPanel BuildRailContent(string p_Label, string p_IconKey)
        {
            return new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    MakeIcon(p_IconKey, 20, 1.5, null),
                    new TextBlock
                    {
                        Text = p_Label,
                        FontSize = 10,
                        Margin = new Thickness(0, 5, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            };
        }

        // run inside a Viewbox with 24x24 canvas
        private FrameworkElement MakeIcon(string p_IconKey, double p_Size, double p_Thickness, Brush p_Stroke, bool p_Filled = false)
        {
            // Icon geometry is drawn on a 24x24 canvas and scaled by the Viewbox to p_Size, so the
            // stroke scales too. For example, thickness 1.5 at size 20 renders about 1.25 units
            // wide.
            Path l_Path = new Path
            {
                Data = (Geometry)FindResource(p_IconKey),
                StrokeThickness = p_Thickness
            };
            // A filled icon paints the shape with the given brush, or white. An outline icon uses
            // the explicit stroke, or else binds to the nearest ancestor Button's Foreground so
            // that button style colours reach the icon.
            if (p_Filled)
            {
                l_Path.Fill = p_Stroke ?? Brushes.White;
            }
            else if (p_Stroke != null)
            {
                l_Path.Stroke = p_Stroke;
            }
            else
            {
                // follow button's Foreground
                l_Path.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
                });
            }

            Canvas l_Canvas = new Canvas { Width = 24, Height = 24 };
            l_Canvas.Children.Add(l_Path);

            return new Viewbox { Width = p_Size, Height = p_Size, Child = l_Canvas };
        }

        // Expansion selector is pill-shaped RadioButtons styled as tabs
        private void BuildExpansionTabs()
        {
            // Creates one pill per registry entry, in the dictionary's enumeration order. Only the
            // first pill is checked, and it becomes the current key.
            bool l_First = true;
            foreach (KeyValuePair<string, ExpansionInfo> l_Pair in ExpansionRegistry.Expansions)
            {
                // The tab's Name holds the registry key so ExpansionTab_Checked can look it up.
                // WPF rejects a Name that isn't a valid identifier, so keys must be usable as
                // element names.
                RadioButton l_Tab = new RadioButton
                {
                    Name = l_Pair.Key,
                    Content = l_Pair.Value.Title,
                    Style = (Style)FindResource("ExpPillStyle"),
                    GroupName = "Exp",
                    IsChecked = l_First
                };
                // The handler is attached after IsChecked is set, so the first tab raises no
                // Checked event during construction.
                l_Tab.Checked += ExpansionTab_Checked;
                ExpansionTabsPanel.Children.Add(l_Tab);

                if (l_First)
                {
                    _currentExpansionKey = l_Pair.Key;
                    l_First = false;
                }
            }
        }

        private void ExpansionTab_Checked(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            // Ignores senders that aren't tabs, and events raised before the hero title element
            // exists.
            if (!(p_Sender is RadioButton l_Tab) || HeroTitle == null)
            {
                return;
            }

            // An unknown key leaves the current expansion untouched.
            if (!ExpansionRegistry.Expansions.TryGetValue(l_Tab.Name, out ExpansionInfo l_Info))
            {
                return;
            }

            ApplyExpansion(l_Tab.Name, l_Info);
            // rail links are per-expansion so they rebuild on a switch
            BuildRail();
        }

        // Gallery cards
        private void BuildNewsCards()
        {
            // Shows at most four cached news items as cards. With no news the panel stays empty
            // and only a batched log line is written.
            NewsPanel.Children.Clear();
            List<NewsItem> l_News = CacheManager.Instance.News;
            if (l_News == null || l_News.Count == 0)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "MainWindow. No news to display.", batchIt: true));
                return;
            }

            // For example, seven cached items give four cards and two items give two.
            int l_Count = Math.Min(l_News.Count, 4);
            // One bitmap is loaded and shared by every card; LoadImage freezes it, which allows
            // the sharing. A null result leaves the cards without art.
            BitmapImage l_Art = LoadImage("images/news/news_img_1.jpg");

            for (int l_Index = 0; l_Index < l_Count; l_Index++)
            {
                NewsItem l_Item = l_News[l_Index];
                // Every card but the last gets a 14-unit right gap, so the row has no trailing
                // space.
                Border l_Card = new Border
                {
                    Height = 140,
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 0, l_Index == l_Count - 1 ? 0 : 14, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ClipToBounds = true,
                    Effect = (Effect)FindResource("CardShadow")
                };

                Grid l_Grid = new Grid();
                Image l_Image = new Image
                {
                    Source = l_Art,
                    Stretch = Stretch.UniformToFill
                };
                RenderOptions.SetBitmapScalingMode(l_Image, BitmapScalingMode.HighQuality);
                l_Grid.Children.Add(l_Image);

                LinearGradientBrush l_Scrim = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1)
                };
                // The scrim stays clear down to 30% of the card height, then darkens to
                // near-opaque black at the bottom so the white caption stays readable.
                l_Scrim.GradientStops.Add(new GradientStop(ColorFromHex("#00000000"), 0.3));
                l_Scrim.GradientStops.Add(new GradientStop(ColorFromHex("#DE000000"), 1.0));
                l_Grid.Children.Add(new Border { Background = l_Scrim });

                StackPanel l_Caption = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(14, 0, 14, 12)
                };
                l_Caption.Children.Add(new TextBlock
                {
                    Text = l_Item.Title,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 52
                });
                // The date shows day, full month name and year, using the current culture's month
                // names.
                l_Caption.Children.Add(new TextBlock
                {
                    Text = l_Item.Date.ToString("d MMMM yyyy"),
                    FontSize = 11,
                    Foreground = (SolidColorBrush)FindResource("TextDimBrush"),
                    Margin = new Thickness(0, 3, 0, 0)
                });
                l_Grid.Children.Add(l_Caption);

                l_Card.Child = l_Grid;

                // The URL is copied into a local so that each card's click handler keeps its own
                // item's link.
                string l_Url = l_Item.Url;
                l_Card.MouseLeftButtonDown += (p_S, p_E) => OpenUrl(l_Url);

                NewsPanel.Children.Add(l_Card);
            }

            Logger.Instance.Log(new LogMessage(LogTypes.Log, $"MainWindow. Built {l_Count} news cards.", batchIt: true));
        }

        /// <summary>
        /// A left-button press on the title bar starts a window drag.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object p_Sender, MouseButtonEventArgs p_MouseButtonEventArgs)
        {
            if (p_MouseButtonEventArgs.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            Close();
        }

        /// <summary>
        /// The speed-limit widget and the global settings button both open the same settings
        /// dialog.
        /// </summary>
        private void SpeedLimit_Click(object p_Sender, MouseButtonEventArgs p_MouseButtonEventArgs)
        {
            OpenSettings();
        }

        private void GlobalSettingsButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            OpenSettings();
        }

        /// <summary>
        /// _lastClientRunning is seeded before the first tick, so the timer refreshes only on a
        /// real change.
        /// </summary>
        private void StartClientTimer()
        {
            _lastClientRunning = ExpansionWorker.Instance.IsRunning(_currentExpansionKey);
            _clientTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _clientTimer.Tick += (p_Sender, p_EventArgs) =>
            {
                // The key is read on each tick. After a tab switch, the first poll compares the
                // new expansion with the old one's state and may trigger one extra refresh.
                bool l_Running = ExpansionWorker.Instance.IsRunning(_currentExpansionKey);
                if (l_Running != _lastClientRunning)
                {
                    _lastClientRunning = l_Running;
                    RefreshUI();
                }
            };
            _clientTimer.Start();
        }

        /// <summary>
        /// Modal dialog for the current key. Once it closes, labels and state are rebuilt from the
        /// current settings.
        /// </summary>
        private void OpenSettings()
        {
            GlobalSettingsWindow l_Window = new GlobalSettingsWindow(_currentExpansionKey) { Owner = this };
            l_Window.ShowDialog();
            LocalizeUI();
            RefreshUI();
        }

        // Online status fetch
        private void StartTabInfoTimer()
        {
            // First fetch happens immediately rather than after the first ten-minute interval.
            UpdateTabInfo();

            _onlineTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)
            };
            _onlineTimer.Tick += (s, e) => UpdateTabInfo();
            _onlineTimer.Start();
        }

        /// <summary>
        /// async void, so any network or JSON failure is caught and logged, and StatusText keeps
        /// its previous text. Since the method starts on the UI thread, code after the await
        /// resumes there and may set StatusText directly.
        /// </summary>
        private async void UpdateTabInfo()
        {
            try
            {
                string l_ServerOnlineJson = await _httpClient.GetStringAsync("https://gameserver.example/api/online");
                ServerOnline l_ServerOnline = JsonConvert.DeserializeObject<ServerOnline>(l_ServerOnlineJson);
                
                // A null result or an empty Online value also leaves the status text unchanged.
                if (l_ServerOnline != null && !string.IsNullOrEmpty(l_ServerOnline.Online))
                {
                    StatusText.Text = Localization.GetLocalizedStr("MwOnlineText") + l_ServerOnline.Online;
                }
            }
            catch (Exception l_Exception)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "Fetch online status failed: " + l_Exception.Message, batchIt: true));
            }
        }
        /// <summary>
        /// Manager events may arrive on any thread, so all UI work is queued onto the dispatcher.
        /// The total shows "?" until the size is known.
        /// </summary>
        private void OnDownloadProgress(DownloadManager p_Dm)
        {
            Dispatcher.InvokeAsync(() =>
            {
                DownloadProgressBar.Value = p_Dm.ProgressPercent;
                ProgressPercentText.Text = $"{p_Dm.ProgressPercent}%";
                string l_Received = DownloadManager.FormatSize(p_Dm.BytesReceived);
                string l_Total = p_Dm.TotalBytes > 0 ? DownloadManager.FormatSize(p_Dm.TotalBytes) : "?";
                StateText.Text = p_Dm.StatusText;
                StateHintText.Text = string.Format(Localization.GetLocalizedStr("MwOfFormat"), l_Received, l_Total);
                RefreshUI();
            });
        }

        private void OnDownloadCompleted(DownloadManager p_Dm, bool p_Success, string p_Error)
        {
            // Evaluated on the raising thread before dispatch. A download tagged with the Fix114
            // flag name counts as a service task, which HandleDownloadFinished only follows with a
            // refresh.
            bool l_IsServiceTask = p_Dm.ActiveTag == ExpansionFlags.Fix114.ToString();

            Dispatcher.InvokeAsync(() => HandleDownloadFinished(p_Success, l_IsServiceTask, false, false));
        }

        private void OnTorrentProgress(TorrentDownloadManager p_Tdm)
        {
            Dispatcher.InvokeAsync(() =>
            {
                DownloadProgressBar.Value = p_Tdm.ProgressPercent;
                ProgressPercentText.Text = $"{p_Tdm.ProgressPercent}%";
                SeedsText.Text = p_Tdm.Seeds.ToString();
                PeersText.Text = p_Tdm.Leechs.ToString();
                StateText.Text = p_Tdm.StatusText;
                StateHintText.Text = BuildTorrentMetrics(p_Tdm);
                RefreshUI();
            });
        }

        /// <summary>
        /// Builds "speed   received of total   peers   ETA" with three-space gaps. Received bytes
        /// are estimated from the percentage: 40% of 6,000,000,000 bytes gives 2,400,000,000.
        /// </summary>
        private static string BuildTorrentMetrics(TorrentDownloadManager p_Tdm)
        {
            string l_Speed = DownloadManager.FormatSize((long)p_Tdm.DownloadSpeed) + "/s";
            string l_Received = DownloadManager.FormatSize((long)(p_Tdm.TotalBytes * p_Tdm.ProgressPercent / 100.0));
            string l_Total = p_Tdm.TotalBytes > 0 ? DownloadManager.FormatSize(p_Tdm.TotalBytes) : "?";
            string l_Peers = string.Format(Localization.GetLocalizedStr("MwPeersShort"), p_Tdm.Seeds, p_Tdm.Leechs);

            return l_Speed + "   " + string.Format(Localization.GetLocalizedStr("MwOfFormat"), l_Received, l_Total) + "   " + l_Peers + "   " + BuildEta(p_Tdm);
        }

        /// <summary>
        /// Remaining bytes come from the percentage. Example: 6,000,000,000 bytes at 40% leaves
        /// 3,600,000,000. At 5,000,000 B/s that is 720 s, shown as 12 minutes.
        /// </summary>
        private static string BuildEta(TorrentDownloadManager p_Tdm)
        {
            double l_Remaining = p_Tdm.TotalBytes * (100 - p_Tdm.ProgressPercent) / 100.0;

            // Below 1024 B/s, or with nothing left, the ETA reads as unknown instead of a huge or
            // zero figure.
            if (p_Tdm.DownloadSpeed < 1024 || l_Remaining <= 0)
            {
                return Localization.GetLocalizedStr("MwEtaUnknown");
            }

            // Truncated to whole minutes but never below 1, so the final seconds still show one
            // minute.
            return string.Format(Localization.GetLocalizedStr("MwEtaFormat"), Math.Max(1, (int)(l_Remaining / p_Tdm.DownloadSpeed / 60.0)));
        }

        private void OnTorrentCompleted(TorrentDownloadManager p_Tdm, bool p_Success, string p_Error)
        {
            // Pause and verify state are read on the raising thread, so the dispatched code sees
            // the values at completion. A pause, or the "Cancelled" error string, is not treated
            // as a failure.
            bool l_Paused = p_Tdm.IsPaused;
            bool l_WasVerify = p_Tdm.IsVerifying;
            bool l_Failed = !p_Success && !l_Paused && p_Error != "Cancelled";

            Dispatcher.InvokeAsync(() =>
            {
                if (l_Failed)
                {
                    // A failed verification and a failed download use different message keys; the
                    // error text fills the format slot.
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"),
                        string.Format(Localization.GetLocalizedStr(l_WasVerify ? "MsgBoxCdnVerifyFailed" : "MsgBoxTorrentFailed"), p_Error),
                        MessageBoxButton.OK, this);
                }

                HandleDownloadFinished(p_Success, false, l_Paused, l_WasVerify);
            });
        }

        private void OnCdnProgress(CdnDownloadManager p_Cdm)
        {
            Dispatcher.InvokeAsync(() =>
            {
                DownloadProgressBar.Value = p_Cdm.ProgressPercent;
                ProgressPercentText.Text = $"{p_Cdm.ProgressPercent}%";
                StateText.Text = p_Cdm.StatusText;
                StateHintText.Text = BuildCdnMetrics(p_Cdm);
                RefreshUI();
            });
        }

        /// <summary>
        /// Empty until the total size is known. Otherwise returns "speed   received of total   ETA"
        /// built from actual byte counts rather than the percentage.
        /// </summary>
        private static string BuildCdnMetrics(CdnDownloadManager p_Cdm)
        {
            if (p_Cdm.TotalBytes <= 0)
            {
                return string.Empty;
            }

            string l_Speed = DownloadManager.FormatSize((long)p_Cdm.DownloadSpeed) + "/s";
            string l_Size = string.Format(Localization.GetLocalizedStr("MwOfFormat"),
                DownloadManager.FormatSize(p_Cdm.BytesReceived), DownloadManager.FormatSize(p_Cdm.TotalBytes));

            long l_Remaining = p_Cdm.TotalBytes - p_Cdm.BytesReceived;
            // Same rule as BuildEta. For example, 300,000,000 bytes left at 2,000,000 B/s is 150
            // s, truncated to 2 minutes.
            string l_Eta = p_Cdm.DownloadSpeed < 1024 || l_Remaining <= 0
                ? Localization.GetLocalizedStr("MwEtaUnknown")
                : string.Format(Localization.GetLocalizedStr("MwEtaFormat"), Math.Max(1, (int)(l_Remaining / p_Cdm.DownloadSpeed / 60.0)));

            return l_Speed + "   " + l_Size + "   " + l_Eta;
        }

        private void OnCdnCompleted(CdnDownloadManager p_Cdm, bool p_Success, string p_Error)
        {
            bool l_Paused = p_Cdm.IsPaused;
            bool l_WasVerify = p_Cdm.IsVerifying;
            // The repaired count is also captured, so the verification summary can report it.
            int l_Repaired = p_Cdm.RepairedCount;
            bool l_Failed = !p_Success && !l_Paused && p_Error != "Cancelled";

            Dispatcher.InvokeAsync(() =>
            {
                if (l_Failed)
                {
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"),
                        string.Format(Localization.GetLocalizedStr(l_WasVerify ? "MsgBoxCdnVerifyFailed" : "MsgBoxCdnFailed"), p_Error),
                        MessageBoxButton.OK, this);
                }

                HandleDownloadFinished(p_Success, false, l_Paused, l_WasVerify, l_Repaired);
            });
        }

        /// <summary>
        /// Common end of every download. Service tasks and unregistered keys only refresh.
        /// Verification runs report success, with the repaired count when nonzero. A finished
        /// download goes on to PickExeAfterDownload. RefreshUI ends every path.
        /// </summary>
        private void HandleDownloadFinished(bool p_Success, bool p_IsServiceTask, bool p_Paused, bool p_WasVerify, int p_Repaired = 0)
        {
            if (p_IsServiceTask || !ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                RefreshUI();
                return;
            }

            if (p_WasVerify)
            {
                if (p_Success)
                {
                    // Failed verifications were already reported by the completion handler, so
                    // only success gets a box here.
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleVerify"), p_Repaired > 0
                        ? string.Format(Localization.GetLocalizedStr("MsgBoxVerifyRepaired"), p_Repaired)
                        : Localization.GetLocalizedStr("MsgBoxVerifyDone"), MessageBoxButton.OK, this);
                }
                RefreshUI();
                return;
            }

            if (p_Success)
            {
                // Success hands over to the worker to choose the executable for the downloaded
                // client.
                ExpansionWorker.Instance.PickExeAfterDownload(_currentExpansionKey, l_Info, this);
            }
            else if (!p_Paused && !ExpansionWorker.Instance.HasPendingDownload(_currentExpansionKey)
                && !ExpansionWorker.Instance.CanLaunch(_currentExpansionKey))
            {
                // folder has leftovers but no launchable client — reset it so next run is a clean install
                ExpansionWorker.Instance.ResetFolder(_currentExpansionKey);
            }

            RefreshUI();
        }

        /// <summary>
        /// Makes p_Key current, then repaints the hero text, a random background and the theme, and
        /// ends with RefreshUI. Clearing _diskUsageFolder forces a recount even when the new folder
        /// equals the old one.
        /// </summary>
        private void ApplyExpansion(string p_Key, ExpansionInfo p_Info)
        {
            _currentExpansionKey = p_Key;
            _diskUsageFolder = string.Empty;
            HeroTitle.Text = p_Info.Title;
            HeroVersionChip.Text = string.Format(Localization.GetLocalizedStr("MwVersionChip"), p_Info.Version);

            BitmapImage l_Background = LoadImage(p_Info.GetRandomBgPath());
            // A background that fails to load leaves the previous image in place.
            if (l_Background != null)
            {
                BgImage.Source = l_Background;
            }

            ApplyTheme(p_Info.Theme);
            RefreshUI();
        }

        // each expansion tints the shared brushes with its own colours
        private void ApplyTheme(ThemeColors p_Theme)
        {
            ResourceDictionary l_Resources = Application.Current.Resources;
            // New brush objects replace the entries in the application dictionary, so later
            // lookups of these keys, including FindResource in this window, get the expansion's
            // colours.
            l_Resources["BgDarkBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.BgDark));
            l_Resources["BgPanelBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.BgPanel));
            l_Resources["HeaderBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.Header));
            l_Resources["BorderBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.Border));
            l_Resources["AccentBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.Accent));
            l_Resources["AccentHoverBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.AccentHover));
            l_Resources["AccentDarkBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.AccentDark));

            Color l_Accent = ColorFromHex(p_Theme.Accent);
            // Alpha 38 of 255 is about 15% opacity of the accent colour.
            l_Resources["AccentSoftBrush"] = new SolidColorBrush(Color.FromArgb(38, l_Accent.R, l_Accent.G, l_Accent.B));

            l_Resources["ButtonTextBrush"] = new SolidColorBrush(ColorFromHex(p_Theme.ButtonText));

            Color l_AccentText = ColorFromHex(p_Theme.AccentText);
            l_Resources["AccentTextBrush"] = new SolidColorBrush(l_AccentText);
            // Hover text is the accent text mixed a quarter of the way toward white.
            l_Resources["AccentTextHoverBrush"] = new SolidColorBrush(Mix(l_AccentText, Colors.White, 0.25));
            // Alpha 46 and 71 give roughly 18% and 28% opacity of the accent text.
            l_Resources["AccentTextSoftBrush"] = new SolidColorBrush(Color.FromArgb(46, l_AccentText.R, l_AccentText.G, l_AccentText.B));
            l_Resources["AccentTextSoftHoverBrush"] = new SolidColorBrush(Color.FromArgb(71, l_AccentText.R, l_AccentText.G, l_AccentText.B));

            Color l_Button = ColorFromHex(p_Theme.Button);
            // Button gradients run top to bottom from the base colour to darker mixes. A channel
            // of 200 mixed 45% toward black gives 200 − 200 × 0.45 = 110.
            l_Resources["ButtonBrush"] = MakeVertical(l_Button, Mix(l_Button, Colors.Black, 0.45));
            l_Resources["ButtonHoverBrush"] = MakeVertical(Mix(l_Button, Colors.White, 0.08), Mix(l_Button, Colors.Black, 0.33));
            l_Resources["ButtonPressedBrush"] = MakeVertical(Mix(l_Button, Colors.Black, 0.55), Mix(l_Button, Colors.Black, 0.37));

            Color l_Frame = ColorFromHex(p_Theme.Frame);
            // Three stops at 0, 0.5 and 1: a light rim, the frame colour, then a dark edge.
            l_Resources["FrameBrush"] = MakeVertical(Mix(l_Frame, Colors.White, 0.55), l_Frame, Mix(l_Frame, Colors.Black, 0.50));

            Color l_PanelShade = ColorFromHex(p_Theme.BgDark);
            // Alpha 224 of 255 is about 88% opacity of the dark background colour.
            l_Resources["PanelOverBrush"] = new SolidColorBrush(Color.FromArgb(224, l_PanelShade.R, l_PanelShade.G, l_PanelShade.B));

            // only the anchor stop changes
            if (VignetteBottom.Background is LinearGradientBrush l_BottomDef)
            {
                // The existing brush is cloned and the copy changed, since modifying a frozen
                // Freezable throws. Index 2 requires the bottom brush to have at least three
                // stops.
                LinearGradientBrush l_Bottom = l_BottomDef.Clone();
                l_Bottom.GradientStops[2].Color = ColorFromHex(p_Theme.VignetteBottom);
                VignetteBottom.Background = l_Bottom;
            }
            if (VignetteLeft.Background is LinearGradientBrush l_LeftDef)
            {
                LinearGradientBrush l_Left = l_LeftDef.Clone();
                // The left vignette's anchor is its first stop.
                l_Left.GradientStops[0].Color = ColorFromHex(p_Theme.VignetteLeft);
                VignetteLeft.Background = l_Left;
            }
        }

        /// <summary>
        /// Single entry point for all state-driven UI. Does nothing when the current key isn't
        /// registered.
        /// </summary>
        private void RefreshUI()
        {
            if (!ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                return;
            }

            // The state is computed once and passed to both builders, so they agree.
            LauncherState l_State = GetState();
            RefreshWidgets(l_State, l_Info);
            RefreshActionBar(l_State);
        }

        // Action widget rows
        private void RefreshWidgets(LauncherState p_State, ExpansionInfo p_Info)
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(_currentExpansionKey);
            // The seeding panel needs a torrent transfer specifically; CDN and plain downloads
            // keep the client panel visible.
            bool l_TorrentActive = p_State == LauncherState.Downloading && TorrentDownloadManager.Instance.IsDownloading;

            SeedingPanel.Visibility = l_TorrentActive ? Visibility.Visible : Visibility.Collapsed;
            InstallPanel.Visibility = p_State == LauncherState.NotInstalled ? Visibility.Visible : Visibility.Collapsed;
            // The client panel shows in every state except NotInstalled and an active torrent
            // download.
            ClientPanel.Visibility = l_TorrentActive || p_State == LauncherState.NotInstalled ? Visibility.Collapsed : Visibility.Visible;

            GameFolderText.Text = string.IsNullOrEmpty(l_Settings.GameFolder) ? Localization.GetLocalizedStr("MwPathNotSet") : l_Settings.GameFolder;
            // A limit of zero or less reads as no limit.
            SpeedLimitValue.Text = Settings.Default.MaxDownloadSpeed > 0 ? string.Format(Localization.GetLocalizedStr("MwLimitValue"), Settings.Default.MaxDownloadSpeed) : Localization.GetLocalizedStr("MwNoLimit");

            // Shows the CDN total while a CDN transfer runs, otherwise the torrent manager's
            // total; a total of zero hides the size block.
            long l_Size = CdnDownloadManager.Instance.IsDownloading ? CdnDownloadManager.Instance.TotalBytes : TorrentDownloadManager.Instance.TotalBytes;
            DownloadSizeBlock.Visibility = l_Size > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (l_Size > 0)
            {
                DownloadSizeText.Text = DownloadManager.FormatSize(l_Size);
            }

            // Selects the item whose Tag matches the saved locale; with no match the selection is
            // left as is. A change of selection raises SelectionChanged, which writes that locale
            // back through SetLocale.
            foreach (ComboBoxItem l_Item in LocaleComboBox.Items)
            {
                if ((string)l_Item.Tag == l_Settings.Locale)
                {
                    LocaleComboBox.SelectedItem = l_Item;
                    break;
                }
            }

            UpdateDiskUsage(p_State, l_Settings.GameFolder);
            BuildServiceRows(p_Info, p_State == LauncherState.Ready);
        }

        // folder walk is heavy so it runs in a task and only reruns when the folder changes
        private void UpdateDiskUsage(LauncherState p_State, string p_Folder)
        {
            // Counts only in the Ready state, with a folder set, and only when the folder differs
            // from the one last counted or being counted.
            if (p_State != LauncherState.Ready || string.IsNullOrEmpty(p_Folder) || p_Folder == _diskUsageFolder)
            {
                return;
            }
            _diskUsageFolder = p_Folder;
            DiskUsageText.Text = "…";

            // Runs on the thread pool. On an access or IO error, the bytes counted before the
            // failure are still shown.
            Task.Run(() =>
            {
                long l_Bytes = 0;
                try
                {
                    foreach (FileInfo l_File in new DirectoryInfo(p_Folder).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        l_Bytes += l_File.Length;
                    }
                }
                catch (Exception l_Exception)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, "MainWindow. Disk usage failed: " + l_Exception.Message, batchIt: true));
                }

                // Labels may only be set on the UI thread, hence the dispatch back. A walk for a
                // folder no longer shown leaves the label alone.
                Dispatcher.InvokeAsync(() => { if (p_Folder == _diskUsageFolder) DiskUsageText.Text = DownloadManager.FormatSize(l_Bytes); });
            });
        }

        private void BuildServiceRows(ExpansionInfo p_Info, bool p_Enabled)
        {
            // Rebuilt from scratch on every refresh, with one row per flag that is set in the
            // expansion's Flags and has a label.
            ServiceButtonsPanel.Children.Clear();

            foreach (ExpansionFlags l_Flag in Enum.GetValues(typeof(ExpansionFlags)))
            {
                // Only flags present in p_Info.Flags pass. None never gets a row.
                if (l_Flag == ExpansionFlags.None || (p_Info.Flags & l_Flag) == 0)
                {
                    continue;
                }

                string l_Label = GetServiceButtonLabel(l_Flag);
                if (l_Label == null)
                {
                    // Flags without a label, such as ones GetServiceButtonLabel doesn't list, are
                    // skipped.
                    continue;
                }

                StackPanel l_Content = new StackPanel { Orientation = Orientation.Horizontal };
                l_Content.Children.Add(MakeIcon(GetServiceIconKey(l_Flag), 17, 1.6, null));

                StackPanel l_Text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                l_Text.Children.Add(new TextBlock { Text = l_Label, FontSize = 12.5 });
                // Only CheckClient gets a second, dimmer hint line under its label.
                if (l_Flag == ExpansionFlags.CheckClient)
                {
                    l_Text.Children.Add(new TextBlock { Text = Localization.GetLocalizedStr("MwSvcCheckHint"), FontSize = 10.5, Foreground = (SolidColorBrush)FindResource("TextDimBrush") });
                }
                l_Content.Children.Add(l_Text);

                // Rows are clickable only in the Ready state.
                Button l_Button = new Button
                {
                    Content = l_Content,
                    Style = (Style)FindResource("ServiceRowStyle"),
                    IsEnabled = p_Enabled
                };
                // The click reads _currentExpansionKey at click time, and each row's lambda keeps
                // its own l_Flag from its own foreach iteration.
                l_Button.Click += (p_Sender, p_Args) => ExpansionWorker.Instance.ExecuteButton(_currentExpansionKey, l_Flag, this);

                ServiceButtonsPanel.Children.Add(l_Button);
            }
        }

        /// <summary>
        /// Returns null for flags that get no row; BuildServiceRows skips those.
        /// </summary>
        private static string GetServiceButtonLabel(ExpansionFlags p_Flag)
        {
            switch (p_Flag)
            {
                case ExpansionFlags.ClearCache:
                    return Localization.GetLocalizedStr("MwSvcBtnClearCache");
                case ExpansionFlags.Fix114:
                    return Localization.GetLocalizedStr("MwSvcBtnFix114");
                case ExpansionFlags.CheckClient:
                    return Localization.GetLocalizedStr("MwSvcBtnCheckClient");
                default:
                    return null;
            }
        }

        /// <summary>
        /// CheckClient and any unlisted flag fall through to the shield icon.
        /// </summary>
        private static string GetServiceIconKey(ExpansionFlags p_Flag)
        {
            switch (p_Flag)
            {
                case ExpansionFlags.ClearCache:
                    return "IconTrash";
                case ExpansionFlags.Fix114:
                    return "IconWrench";
                default:
                    return "IconShield";
            }
        }

        /// <summary>
        /// Checked in priority order. An active transfer in any manager wins, whichever expansion
        /// it belongs to. Next comes a pending download for the current key, then whether the
        /// client can launch.
        /// </summary>
        private LauncherState GetState()
        {
            if (DownloadManager.Instance.IsDownloading || TorrentDownloadManager.Instance.IsDownloading || CdnDownloadManager.Instance.IsDownloading)
            {
                return LauncherState.Downloading;
            }
            if (ExpansionWorker.Instance.HasPendingDownload(_currentExpansionKey))
            {
                return LauncherState.Paused;
            }
            if (!ExpansionWorker.Instance.CanLaunch(_currentExpansionKey))
            {
                return LauncherState.NotInstalled;
            }
            return LauncherState.Ready;
        }

        /// <summary>
        /// Shows either the progress controls with the pause button or the play button. The cancel
        /// button is added for pausable transfers and paused downloads.
        /// </summary>
        private void RefreshActionBar(LauncherState p_State)
        {
            bool l_Downloading = p_State == LauncherState.Downloading;
            bool l_TorrentActive = TorrentDownloadManager.Instance.IsDownloading;
            // Pausable means torrent or CDN. A plain DownloadManager transfer can only be
            // cancelled, through the pause button.
            bool l_Verifying = TorrentDownloadManager.Instance.IsVerifying || CdnDownloadManager.Instance.IsVerifying;
            bool l_Pausable = l_TorrentActive || CdnDownloadManager.Instance.IsDownloading;

            DownloadProgressBar.Visibility = l_Downloading ? Visibility.Visible : Visibility.Collapsed;
            ProgressPercentText.Visibility = l_Downloading ? Visibility.Visible : Visibility.Collapsed;
            PauseButton.Visibility = l_Downloading ? Visibility.Visible : Visibility.Collapsed;
            PlayButton.Visibility = l_Downloading ? Visibility.Collapsed : Visibility.Visible;
            // a running file check can only be stopped, not cancelled
            CancelDownloadButton.Visibility = (p_State == LauncherState.Paused || (l_Downloading && l_Pausable)) && !l_Verifying
                ? Visibility.Visible : Visibility.Collapsed;

            if (l_Downloading)
            {
                // The pause button is narrow only when the cancel button appears beside it.
                bool l_Narrow = l_Pausable && !l_Verifying;
                Brush l_Text = (Brush)FindResource("AccentTextBrush");
                if (l_Verifying)
                {
                    PauseButton.Content = BuildButtonContent("IconClose", Localization.GetLocalizedStr("MwBtnStopCheck"), l_Text);
                }
                else if (l_Pausable)
                {
                    PauseButton.Content = BuildButtonContent("IconPause", Localization.GetLocalizedStr("MwBtnPause"), l_Text);
                }
                else
                {
                    // For a non-pausable transfer the button cancels; PauseButton_Click then calls
                    // DownloadManager.Cancel.
                    PauseButton.Content = BuildButtonContent("IconClose", Localization.GetLocalizedStr("MwBtnCancel"), l_Text);
                }
                // narrow pause button leaves room for the cancel button beside it
                PauseButton.Width = l_Narrow ? 144 : 200;
                StateDot.Fill = (Brush)FindResource("AccentBrush");
                // Returns early, so during a download StateText and StateHintText are left to the
                // progress handlers.
                return;
            }

            switch (p_State)
            {
                case LauncherState.Ready:
                    // A running client gets a dimmed label, an accent dot and a disabled button.
                    // Otherwise the dot is green and Play is enabled.
                    bool l_ClientRunning = ExpansionWorker.Instance.IsRunning(_currentExpansionKey);
                    Brush l_PlayText = l_ClientRunning ? (Brush)FindResource("TextDimBrush") : (Brush)FindResource("ButtonTextBrush");
                    StateDot.Fill = (Brush)FindResource(l_ClientRunning ? "AccentBrush" : "GreenBrush");
                    StateText.Text = Localization.GetLocalizedStr(l_ClientRunning ? "MwStateRunning" : "MwStateReady");
                    StateHintText.Text = BuildReadyHint();
                    PlayButton.Content = BuildButtonContent("IconPlay", Localization.GetLocalizedStr(l_ClientRunning ? "MwBtnRunning" : "MwBtnPlay"), l_PlayText);
                    // launch is held while the client is running
                    PlayButton.IsEnabled = !l_ClientRunning;
                    break;
                case LauncherState.Paused:
                    StateDot.Fill = (Brush)FindResource("AccentBrush");
                    StateText.Text = Localization.GetLocalizedStr("MwStatePaused");
                    StateHintText.Text = Localization.GetLocalizedStr("MwPausedHint");
                    PlayButton.Content = BuildButtonContent("IconPlay", Localization.GetLocalizedStr("MwBtnResume"), (Brush)FindResource("ButtonTextBrush"));
                    PlayButton.IsEnabled = true;
                    break;
                // Covers NotInstalled. Play turns into Download, and PlayButton_Click then opens
                // the folder picker.
                default:
                    StateDot.Fill = (Brush)FindResource("AccentBrush");
                    StateText.Text = Localization.GetLocalizedStr("MwStateNotInstalled");
                    StateHintText.Text = Localization.GetLocalizedStr("MwNotInstalledHint");
                    PlayButton.Content = BuildButtonContent("IconDownload", Localization.GetLocalizedStr("MwBtnDownload"), (Brush)FindResource("ButtonTextBrush"));
                    PlayButton.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Game folder and launch executable joined by a middle dot; either may be empty.
        /// </summary>
        private string BuildReadyHint()
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(_currentExpansionKey);
            return l_Settings.GameFolder + "   ·   " + l_Settings.LaunchExe;
        }

        // Action button content: icon and label
        private StackPanel BuildButtonContent(string p_IconKey, string p_Text, Brush p_Brush)
        {
            // Play and Pause icons are filled shapes, drawn at 14 units instead of 16 for the
            // outline icons.
            bool l_Filled = p_IconKey == "IconPlay" || p_IconKey == "IconPause";
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    MakeIcon(p_IconKey, l_Filled ? 14 : 16, 2.0, p_Brush, l_Filled),
                    new TextBlock { Text = p_Text, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
                }
            };
        }

        /// <summary>
        /// Acts on a fresh GetState, so a change since the last refresh is honoured. Downloading
        /// has no case because the play button is hidden then.
        /// </summary>
        private void PlayButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            switch (GetState())
            {
                case LauncherState.Ready:
                    ExpansionWorker.Instance.Launch(_currentExpansionKey);
                    // Marks the client as running ahead of the poll, so the next tick that finds
                    // it not running triggers a refresh.
                    _lastClientRunning = true;
                    RefreshUI();
                    break;
                case LauncherState.Paused:
                    ResumeDownload();
                    break;
                case LauncherState.NotInstalled:
                    PickGameFolder();
                    break;
            }
        }

        private void ResumeDownload()
        {
            // An empty CdnUrl selects torrent resume. A CDN download restarts through StartAsync,
            // but not while the client runs.
            if (string.IsNullOrEmpty(ExpansionWorker.Instance.GetSettings(_currentExpansionKey).CdnUrl))
            {
                TorrentDownloadManager.Instance.ResumeAsync();
            }
            else if (ExpansionWorker.Instance.IsRunning(_currentExpansionKey))
            {
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleClient"), Localization.GetLocalizedStr("MsgBoxResumeClientRunning"), MessageBoxButton.OK, this);
            }
            else
            {
                CdnDownloadManager.Instance.StartAsync(_currentExpansionKey);
            }
        }

        /// <summary>
        /// Stop and cancel calls are not awaited; the completion events refresh the UI. The
        /// managers are checked in order: torrent, CDN, then the plain download.
        /// </summary>
        private void PauseButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            if (TorrentDownloadManager.Instance.IsDownloading)
            {
                TorrentDownloadManager.Instance.StopAsync();
            }
            else if (CdnDownloadManager.Instance.IsDownloading)
            {
                CdnDownloadManager.Instance.StopAsync();
            }
            else if (DownloadManager.Instance.IsDownloading)
            {
                DownloadManager.Instance.Cancel();
            }
        }

        private void CancelDownloadButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            LauncherState l_State = GetState();
            // A running file check can't be cancelled; this guard covers a click arriving while
            // one runs.
            if (TorrentDownloadManager.Instance.IsVerifying || CdnDownloadManager.Instance.IsVerifying)
            {
                return;
            }
            // Only Downloading or Paused has something to cancel, and the user must confirm first.
            if (l_State != LauncherState.Downloading && l_State != LauncherState.Paused)
            {
                return;
            }

            if (MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleCancel"), Localization.GetLocalizedStr("MsgBoxCancelConfirm"), MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
            {
                return;
            }

            // A running download is cancelled whichever tab is shown, and its manager removes the
            // files of the expansion it runs for. With none running, a paused CDN download
            // (IsDownloading false) is told by a non-empty CdnUrl.
            if (CdnDownloadManager.Instance.IsDownloading || (!TorrentDownloadManager.Instance.IsDownloading && !string.IsNullOrEmpty(ExpansionWorker.Instance.GetSettings(_currentExpansionKey).CdnUrl)))
            {
                CdnDownloadManager.Instance.CancelAsync(_currentExpansionKey);
            }
            else
            {
                TorrentDownloadManager.Instance.CancelAsync(_currentExpansionKey);
            }
        }

        private void BrowseButton_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            PickGameFolder();
        }

        /// <summary>
        /// After SelectFolder, the disk-usage key is cleared so that even the same folder is
        /// counted again.
        /// </summary>
        private void PickGameFolder()
        {
            if (!ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                return;
            }

            ExpansionWorker.Instance.SelectFolder(_currentExpansionKey, l_Info, this);
            _diskUsageFolder = string.Empty;
            RefreshUI();
        }

        private void LocaleComboBox_SelectionChanged(object p_Sender, SelectionChangedEventArgs p_SelectionChangedEventArgs)
        {
            // The Tag holds the locale value that SetLocale stores; anything that isn't a
            // ComboBoxItem is ignored.
            if (!(LocaleComboBox.SelectedItem is ComboBoxItem l_Item))
            {
                return;
            }

            ExpansionWorker.Instance.SetLocale(_currentExpansionKey, (string)l_Item.Tag);
        }

        private void AllNews_Click(object p_Sender, MouseButtonEventArgs p_MouseButtonEventArgs)
        {
            if (ExpansionRegistry.Expansions.TryGetValue(_currentExpansionKey, out ExpansionInfo l_Info))
            {
                // The all-news link opens the current expansion's site URL.
                OpenUrl(l_Info.SiteUrl);
            }
        }

        
        /// <summary>
        /// Strips leading slashes and prefixes the application pack URI root, so "/images/a.jpg"
        /// and "images/a.jpg" resolve alike. Empty paths give null.
        /// </summary>
        private static BitmapImage LoadImage(string p_ResourcePath)
        {
            if (string.IsNullOrEmpty(p_ResourcePath))
            {
                return null;
            }

            string l_CleanPath = p_ResourcePath.TrimStart('/');

            string l_PackUri = "pack://application:,,,/" + l_CleanPath;

            try
            {
                BitmapImage l_Image = new BitmapImage();
                l_Image.BeginInit();

                l_Image.UriSource = new Uri(l_PackUri, UriKind.Absolute);

                // OnLoad decodes the whole image during EndInit, so a missing resource fails
                // inside this try block.
                l_Image.CacheOption = BitmapCacheOption.OnLoad;
                l_Image.EndInit();
                
                // A frozen bitmap can be shared by many elements and used from other threads.
                if (l_Image.CanFreeze)
                {
                    l_Image.Freeze();
                }
                
                return l_Image;
            }
            catch (Exception l_Exception)
            {
                // The error is logged unbatched and null returned; callers treat null as no image.
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"MainWindow. Image not loaded ({l_PackUri}): {l_Exception.Message}", batchIt: false));
                return null;
            }
        }

        /// <summary>
        /// Passes the string to Process.Start and logs any exception as a warning; empty strings
        /// are ignored.
        /// </summary>
        private static void OpenUrl(string p_Url)
        {
            if (string.IsNullOrEmpty(p_Url))
            {
                return;
            }

            try
            {
                Process.Start(p_Url);
            }
            catch (Exception l_Exception)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "MainWindow. Failed to open " + p_Url + ": " + l_Exception.Message, batchIt: false));
            }
        }
        
        /// <summary>
        /// WPF's ColorConverter parses "#RRGGBB", "#AARRGGBB" or a named colour; an invalid string
        /// throws.
        /// </summary>
        private static Color ColorFromHex(string p_Hex)
        {
            return (Color)ColorConverter.ConvertFromString(p_Hex);
        }

        /// <summary>
        /// Linear blend per channel, truncated to a byte; FromRgb makes the result opaque. Example:
        /// R 200 toward white 255 by 0.25 gives 200 + 55 × 0.25 = 213.75, stored as 213.
        /// </summary>
        private static Color Mix(Color p_From, Color p_To, double p_Amount)
        {
            return Color.FromRgb(
                (byte)(p_From.R + (p_To.R - p_From.R) * p_Amount),
                (byte)(p_From.G + (p_To.G - p_From.G) * p_Amount),
                (byte)(p_From.B + (p_To.B - p_From.B) * p_Amount));
        }

        /// <summary>
        /// Spreads the stops evenly from top to bottom at index/(count − 1): two colours sit at 0
        /// and 1, three at 0, 0.5 and 1.
        /// </summary>
        private static LinearGradientBrush MakeVertical(params Color[] p_Colors)
        {
            LinearGradientBrush l_Brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            for (int l_Index = 0; l_Index < p_Colors.Length; l_Index++)
            {
                l_Brush.GradientStops.Add(new GradientStop(p_Colors[l_Index], (double)l_Index / (p_Colors.Length - 1)));
            }

            return l_Brush;
        }

        /// <summary>
        /// The four UI states GetState derives. RefreshActionBar's default branch renders any state
        /// other than Ready, Paused or Downloading as NotInstalled.
        /// </summary>
        private enum LauncherState
        {
            NotInstalled,
            Ready,
            Paused,
            Downloading
        }
    }
}
