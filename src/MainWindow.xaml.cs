/*
 * Builds the main window of a phone-line tool: it makes one tab, tab header and status-strip label
 * for each configured extension, and then moves the UI between a stopped state and a running state
 * driven by a PbxNetworkSession. Starting runs through these steps in order: normalize and check
 * the registrar host, save it, pick a local IPv4 address from the chosen NIC or by auto-detection,
 * inspect the firewall unless the address is loopback, and start the session. The session's
 * started and stopping events subscribe to or unsubscribe from the registration client and attach
 * or detach the panels. A successful registration starts one provisioning fetch, and its result is
 * rendered next to the registered line info. The window also runs a channel-capacity test, saves
 * the log as a report, and can copy that report with a JSON record into a case folder.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using HikariDenwa.Core.Theme;
using HikariDenwa.Shared.Firewall;

namespace HikariDenwaPbx;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keyed by extension id, sharing those keys with the header and status-label maps; all three
    /// are filled only in the constructor and are later looked up by the ids the session reports.
    /// </summary>
    private readonly Dictionary<string, ExtensionPanel> _extensionPanels = new();
    private readonly Dictionary<string, TextBlock> _extensionTabHeaders = new();
    private readonly Dictionary<string, TextBlock> _extensionStatusLabels = new();
    /// <summary>
    /// True from the first line of the start handler until its finally block, across its awaits, so
    /// a second click during the firewall check returns at once.
    /// </summary>
    private bool _checkingFirewall;
    /// <summary>
    /// Set by the Closing handler and checked after each await in the start handler, so a start
    /// already in progress does not go on once the window has begun to close.
    /// </summary>
    private bool _closing;
    private readonly PbxConfig _config;
    private readonly PbxNetworkSession _session;
    private readonly KnownNumbersRegistry _numbersRegistry;
    private RegisteredLineInfo? _lastRegisteredInfo;
    private HgwProvisioningInfo? _lastProvisioningInfo;
    /// <summary>
    /// Set before the fetch's first await and cleared by ApplyStoppedUiState or by the fetch
    /// itself, so each registration leads to at most one fetch running at a time.
    /// </summary>
    private bool _provisioningFetchInProgress;
    /// <summary>
    /// Non-null only while a capacity test runs; stopping the network, the test's stop button and
    /// closing the window all cancel it.
    /// </summary>
    private CancellationTokenSource? _capacityTestCts;
    private readonly string _configPath;
    /// <summary>
    /// Holds the host whose save-failure dialog has already been shown; a later failure for the
    /// same host is only logged, and any successful save resets it to null so the dialog can show
    /// again.
    /// </summary>
    private string? _saveFailureNotifiedHost;

    public MainWindow(PbxConfig config, PbxNetworkSession session, KnownNumbersRegistry numbersRegistry, string configPath)
    {
        InitializeComponent();
        WindowPlacement.CenterOnWorkArea(this);

        _config = config;
        _session = session;
        _numbersRegistry = numbersRegistry;
        _configPath = configPath;
        RegistrarHostTextBox.Text = StartPreconditions.NormalizeRegistrarHost(_config.SipRegistrarHost);
        // NIC は未選択を既定とする。自動判定（既定ルートの NIC を当てる）でよいか迷わせないため、
        // 起動のたび未選択から始め、利用者が明示的に選んだときだけ接続に使う。
        _config.NetworkInterfaceName = string.Empty;
        RefreshNicSelection();

        // A count of zero or less still gives one extension, so an ExtensionCount of 0 yields a
        // single panel and tab.
        var extensionCount = Math.Max(1, _config.ExtensionCount);
        for (var index = 0; index < extensionCount; index++)
        {
            var extensionId = PbxNetworkSession.ResolveExtensionName(_config, index);
            var panel = new ExtensionPanel(extensionId, _numbersRegistry);
            panel.StateChanged += OnExtensionStateChanged;
            _extensionPanels[extensionId] = panel;

            var header = new TextBlock { Text = extensionId, Style = (Style)FindResource("Text.Status") };
            _extensionTabHeaders[extensionId] = header;

            var tab = new TabItem
            {
                Header = header,
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }
            };
            // Each extension tab goes in just before the log tab, so the extensions keep their
            // configured order and the log tab stays last.
            MainTabControl.Items.Insert(MainTabControl.Items.IndexOf(LogTabItem), tab);

            // ステータスストリップ（内線ごとの状態の一覧）にも1つ足す。
            var label = new TextBlock { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("Text.Status") };
            _extensionStatusLabels[extensionId] = label;
            ExtensionStatusStrip.Children.Add(label);

            // Called once here so the label and header get their text before any real state change
            // arrives.
            OnExtensionStateChanged(panel);
        }

        // AppendLog moves the write onto the dispatcher, so these events may fire from any thread.
        _session.OnLog += AppendLog;
        LocalRingtone.OnLog += AppendLog;
        _session.OnSessionStarted += Session_OnSessionStarted;
        _session.OnSessionStopping += Session_OnSessionStopping;

        Closing += (_, _) =>
        {
            // 閉じる途中に開始しないよう印を立て、動いているものを止める。
            _closing = true;
            _capacityTestCts?.Cancel();
            if (_session.IsRunning)
            {
                _session.Stop();
            }
        };
    }

    /// <summary>
    /// 登録状態を、帯・ランプ・文言の3か所へ同じ状態として反映する。
    /// </summary>
    private void SetRegistrationStatusState(StatusState state)
    {
        StatusProps.SetState(RegistrationStatusBar, state);   // 状態を表す帯
        StatusProps.SetState(RegistrationLamp, state);        // ランプ
        StatusProps.SetState(RegistrationStatusText, state);  // 文字の色も、同じ状態
    }

    /// <summary>
    /// 内線の呼び出し状態を、ステータスストリップとタブの見出しに反映する。
    /// 内線タブを開いていなくても、どの内線が着信中かがここで分かる。着信中は目立たせる。
    /// </summary>
    private void OnExtensionStateChanged(ExtensionPanel panel)
    {
        var extensionId = panel.ExtensionId;
        var ringing = panel.IsIncomingRinging;

        var state = ringing ? StatusState.Ringing : StatusState.Idle;
        if (_extensionStatusLabels.TryGetValue(extensionId, out var statusLabel))
        {
            statusLabel.Text = $"{extensionId}: {panel.CurrentStateLabel}";
            StatusProps.SetState(statusLabel, state);
            statusLabel.FontWeight = ringing ? FontWeights.Bold : FontWeights.Normal;
        }

        if (_extensionTabHeaders.TryGetValue(extensionId, out var tabHeader))
        {
            tabHeader.Text = ringing ? $"{extensionId}（着信中）" : extensionId;
            StatusProps.SetState(tabHeader, state);
            tabHeader.FontWeight = ringing ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void RefreshNicSelection()
    {
        NicSelectionComboBox.ItemsSource = NicAddressResolver.GetSelectableNicNames();
        NicSelectionComboBox.SelectedItem = null;
    }

    private void NicSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as after RefreshNicSelection, is ignored and leaves the configured NIC
        // name as it was.
        if (NicSelectionComboBox.SelectedItem is not string name)
        {
            return;
        }

        _config.NetworkInterfaceName = name;
        AppendLog($"[NIC選択] 対象NICを「{name}」に変更しました。");
    }

    private async void StartNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        // 確認をしている間にもう一度押されても、二重に開始しない。
        if (_checkingFirewall || _closing || _session.IsRunning)
        {
            return;
        }

        // The finally block clears this flag on every exit, including the early returns for
        // missing settings, a closing window or a changed target.
        _checkingFirewall = true;
        try
        {
            // 接続先は整形した文字列で検査し、同じ文字列を画面と設定に記録する。
            var registrarHost = StartPreconditions.NormalizeRegistrarHost(RegistrarHostTextBox.Text);

            // 用意ができていないものははっきり案内し、開始しない。
            IReadOnlyList<string> missing = StartPreconditions.FindMissing(registrarHost);
            // Any missing item stops the start before anything is saved or any address is
            // resolved.
            if (missing.Count > 0)
            {
                ShowStartPreconditionDialog(missing);
                return;
            }

            RegistrarHostTextBox.Text = registrarHost;
            _config.SipRegistrarHost = registrarHost;
            // A save failure is caught inside SaveRegistrarHost, so the start continues with the
            // normalized host either way.
            SaveRegistrarHost(registrarHost);

            // Kept so it can be compared after the firewall await, to notice a NIC change made
            // meanwhile.
            var adapterName = _config.NetworkInterfaceName;
            IPAddress localAddress;
            if (!string.IsNullOrWhiteSpace(_config.NetworkInterfaceName))
            {
                var resolved = NicAddressResolver.ResolveIPv4Address(_config.NetworkInterfaceName);
                // A chosen NIC without an IPv4 address falls back to the same auto-detection used
                // when no NIC is chosen, and that fallback is logged.
                if (resolved is null)
                {
                    AppendLog($"[開始] NIC「{_config.NetworkInterfaceName}」にIPv4アドレスが割り当てられていません。自動判定にフォールバックします。");
                    localAddress = SipExtensionClient.DetermineLocalAddress(_config.SipRegistrarHost, _config.SipRegistrarPort);
                }
                else
                {
                    localAddress = resolved;
                }
            }
            else
            {
                localAddress = SipExtensionClient.DetermineLocalAddress(_config.SipRegistrarHost, _config.SipRegistrarPort);
            }

            // ループバックが使われる場合（既定ルートがないマシン等）はPC内の接続だけなので、ファイアウォールの確認はしない。
            if (!IPAddress.IsLoopback(localAddress))
            {
                // A null process path is passed on as an empty string.
                var inspection = await FirewallInspector.InspectAsync(
                    Environment.ProcessPath ?? "", adapterName);
                if (_closing)
                {
                    return;
                }

                // 確認している間に選択 NIC か接続先が変わったら、古い相手で開始しない。
                if (_config.NetworkInterfaceName != adapterName
                    || StartPreconditions.NormalizeRegistrarHost(RegistrarHostTextBox.Text) != registrarHost)
                {
                    AppendLog("[開始] 確認中に接続先または対象NICが変わりました。もう一度開始を押してください。");
                    return;
                }

                FirewallWarning.ShowIfNeeded(
                    this,
                    inspection,
                    localAddress.ToString(),
                    AppendLog,
                    "接続先からのSIP・通話音声",
                    "接続先からのSIP・通話音声",
                    "ONU",
                    "エラーは出ないため、アプリの故障や回線の不調に見えます。");

            }

            // Checked once more just before the session starts, on the loopback path as well as
            // after the firewall warning.
            if (_closing)
            {
                return;
            }

            // 開始中に押し直されないよう、先に無効化する。
            StartNetworkButton.IsEnabled = false;
            // When Start succeeds, Session_OnSessionStarted sets up the running UI; when it
            // returns false no event comes, so the disabled button is restored here.
            if (!_session.Start(localAddress))
            {
                // 起動できずイベントが上がらなかった場合は、無効化を戻す
                ApplyStoppedUiState();
            }
        }
        finally
        {
            _checkingFirewall = false;
        }
    }

    /// <summary>用意できていない設定の内容を、開始を止める理由として案内する。</summary>
    private void ShowStartPreconditionDialog(IReadOnlyList<string> missing)
    {
        // The log keeps only the first line of each missing item, while the dialog below shows
        // every item in full as a bullet.
        AppendLog("[開始] 設定が揃っていないため、開始しません: " + string.Join(" ／ ", missing.Select(m => m.Split('\n')[0])));
        MessageBox.Show(
            this,
            "設定が揃っていないため、開始できません。\n\n" + string.Join("\n", missing.Select(m => "　・" + m)),
            "開始できません",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// 利用者が「開始」を押して整えた接続先を appsettings.json に記録し、次回の起動で使う。
    /// 初期値では記録しない（触っていない設定を書き換えない）。
    /// </summary>
    private void SaveRegistrarHost(string registrarHost)
    {
        try
        {
            // A false result writes no log line, but it still counts as success and clears the
            // failure marker.
            if (RegistrarHostSettingsStore.SaveRegistrarHost(_configPath, registrarHost))
            {
                AppendLog("[開始] 接続先を appsettings.json へ保存しました。");
            }

            _saveFailureNotifiedHost = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.SecurityException or NotSupportedException)
        {
            AppendLog($"[開始] 接続先を appsettings.json へ保存できませんでした({ex.GetType().Name}: {ex.Message})。今回の起動中は入力した値で動きます。");
            if (_saveFailureNotifiedHost == registrarHost)
            {
                return;
            }

            _saveFailureNotifiedHost = registrarHost;
            MessageBox.Show(
                this,
                $"接続先を appsettings.json へ保存できませんでした。\n（{ex.Message}）\n\n今回の起動中は、入力した接続先でこのまま開始します。\n次に起動したときは、もう一度「接続先」の入力が必要です。",
                "接続先を保存できませんでした",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void StopNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        _capacityTestCts?.Cancel();
        _session.Stop();
    }

    private void Session_OnSessionStarted()
    {
        // The session has just started, so its registration client and line manager are taken as
        // present.
        var client = _session.RegistrationClient!;
        client.OnRegistrationStateChanged += OnRegistrationStateChanged;
        client.OnRegisteredInfoUpdated += OnRegisteredInfoUpdated;
        client.OnProvisioningInfoFetched += OnProvisioningInfoFetched;

        var lineManager = _session.LineManager!;
        // Each session gets its line manager here, so the checkbox value is copied in; changes
        // made later go through AutoAnswerCheckBox_Changed.
        lineManager.AutoAnswerIncomingCalls = AutoAnswerCheckBox.IsChecked == true;

        foreach (var (extensionId, agent) in _session.Extensions)
        {
            // Only extensions that have both a session agent and a panel are attached.
            if (_extensionPanels.TryGetValue(extensionId, out var panel))
            {
                panel.Attach(agent, lineManager);
            }
        }

        NetworkStatusText.Text = "稼働中";
        RegistrarHostTextBox.IsReadOnly = true;
        NicSelectionComboBox.IsEnabled = false;
        StopNetworkButton.IsEnabled = true;
        CapacityTestStartButton.IsEnabled = true;
    }

    private void Session_OnSessionStopping()
    {
        try
        {
            var client = _session.RegistrationClient;
            if (client is not null)
            {
                // Unsubscribing stops this client's callbacks from reaching the UI once the
                // session is gone; the next session's client is subscribed again in
                // Session_OnSessionStarted.
                client.OnRegistrationStateChanged -= OnRegistrationStateChanged;
                client.OnRegisteredInfoUpdated -= OnRegisteredInfoUpdated;
                client.OnProvisioningInfoFetched -= OnProvisioningInfoFetched;
            }

            foreach (var panel in _extensionPanels.Values)
            {
                panel.Detach();
            }
        }
        finally
        {
            // 途中で失敗しても、停止中の表示へ戻す
            ApplyStoppedUiState();
        }
    }

    /// <summary>
    /// Used both when the session stops and when Start fails, so it resets every status text, the
    /// cached line info and every button to the stopped state.
    /// </summary>
    private void ApplyStoppedUiState()
    {
        // Clearing the provisioning info and the fetch flag lets the next registration start a new
        // fetch.
        _lastRegisteredInfo = null;
        _lastProvisioningInfo = null;
        _provisioningFetchInProgress = false;
        RegistrationStatusText.Text = "未登録";
        SetRegistrationStatusState(StatusState.Idle);
        LineInfoText.Text = "未登録";
        ProvisioningInfoText.Text = string.Empty;

        NetworkStatusText.Text = "停止中";
        RegistrarHostTextBox.IsReadOnly = false;
        NicSelectionComboBox.IsEnabled = true;
        StartNetworkButton.IsEnabled = true;
        StopNetworkButton.IsEnabled = false;
        CapacityTestStartButton.IsEnabled = false;
        CapacityTestStopButton.IsEnabled = false;
    }

    private void AppendLog(string message)
    {
        // The timestamp is taken when the message arrives, not when the dispatcher inserts it.
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        Dispatcher.BeginInvoke(() =>
        {
            // The newest line goes to index 0, so the list is in newest-first order; the report
            // save reverses it.
            LogListBox.Items.Insert(0, line);
            LogListBox.ScrollIntoView(LogListBox.Items[0]);
        });
    }

    private void OnRegistrationStateChanged(bool registered)
    {
        // Registration events can come from a non-UI thread; BeginInvoke runs these updates in
        // order on the UI thread without blocking the caller.
        Dispatcher.BeginInvoke(() =>
        {
            RegistrationStatusText.Text = registered ? "登録成功" : "登録失敗/未登録";
            SetRegistrationStatusState(registered ? StatusState.Ok : StatusState.Error);

            // Because the fetch sets its flag before its first await and these callbacks run one
            // at a time on the UI thread, two registrations close together start only one fetch.
            if (registered && _lastProvisioningInfo is null && !_provisioningFetchInProgress)
            {
                _ = FetchProvisioningInfoAsync();
            }
        });
    }

    private void OnRegisteredInfoUpdated(RegisteredLineInfo info)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _lastRegisteredInfo = info;
            // The contracted number is given to the shared registry that each extension panel was
            // built with.
            _numbersRegistry.SetContractedNumber(info.ContractedNumber);
            RenderLineInfo();
        });
    }

    private void OnProvisioningInfoFetched(HgwProvisioningInfo info)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _lastProvisioningInfo = info;
            RenderLineInfo();

            // An empty list leaves the registry's additional numbers unchanged.
            if (info.AdditionalNumbers.Count > 0)
            {
                _numbersRegistry.SetAdditionalNumbers(info.AdditionalNumbers);
            }
        });
    }

    private void RenderLineInfo()
    {
        // 登録で得た回線情報と、取得できた追加番号を並べる。
        if (_lastRegisteredInfo is null)
        {
            LineInfoText.Text = "未登録";
            return;
        }

        var info = _lastRegisteredInfo;
        var lines = new List<string>
        {
            $"契約電話番号: {info.ContractedNumber}"
        };

        // The pattern matches only a non-null list with at least one entry, so no line for
        // additional numbers appears until the fetch finds some.
        if (_lastProvisioningInfo?.AdditionalNumbers is { Count: > 0 } additional)
        {
            lines.Add($"追加番号: {string.Join(", ", _lastProvisioningInfo.AdditionalNumbers)}");
        }

        lines.Add($"SIPドメイン: {info.SipDomain}");
        lines.Add($"レジストラ: {info.RegistrarHost}:{info.RegistrarPort}");
        lines.Add($"ローカル: {info.LocalAddress}:{info.LocalPort}");
        lines.Add($"登録有効期限: {info.ExpiresSeconds}秒");
        lines.Add($"Contact: {info.ContactBindings}");

        LineInfoText.Text = string.Join("\n", lines);
    }

    private void AutoAnswerCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // While stopped there is no line manager; the checkbox value is read again when the next
        // session starts.
        if (_session.LineManager is not null)
        {
            _session.LineManager.AutoAnswerIncomingCalls = AutoAnswerCheckBox.IsChecked == true;
        }
    }

    private void HangupUnclaimedButton_Click(object sender, RoutedEventArgs e)
    {
        _session.LineManager?.HangupUnclaimedCall();
    }

    private async Task FetchProvisioningInfoAsync()
    {
        // This client reference identifies the session the fetch belongs to, and it is compared
        // again after the await.
        var client = _session.RegistrationClient;
        if (client is null)
        {
            return;
        }

        _provisioningFetchInProgress = true;
        ProvisioningInfoText.Text = "追加番号などを取得中...";

        try
        {
            // Waits up to five seconds for the provisioning reply and sends its progress messages
            // to the log.
            var info = await HgwProvisioningClient.FetchAsync(client.LocalAddress, message => AppendLog("[主装置] " + message), TimeSpan.FromSeconds(5), null);
            // A fetch that outlived its session (stopped, or stopped and started again) shows nothing.
            if (_session.RegistrationClient != client)
            {
                return;
            }

            _lastProvisioningInfo = info;
            RenderLineInfo();

            // As in OnProvisioningInfoFetched, the registry is updated only when the fetch found
            // at least one additional number.
            if (info?.AdditionalNumbers is { Count: > 0 } numbers)
            {
                _numbersRegistry.SetAdditionalNumbers(numbers);
            }

            // A null result means the fetch ended without usable data, and the text points the
            // user to the log for details.
            ProvisioningInfoText.Text = info is null
                ? "追加番号などを取得できませんでした（DHCPサーバーが応答しない、またはNAKで拒否された可能性があります。詳細は下のログを参照）。"
                : $"(DHCP取得成功) SIPドメイン: {info.SipDomain} / HGW管理URL: {info.HgwManagementUrl}";
        }
        catch (Exception ex)
        {
            ProvisioningInfoText.Text = $"追加番号などの取得エラー: {ex.Message}";
        }
        finally
        {
            // A new session's fetch keeps its own flag.
            if (_session.RegistrationClient == client)
            {
                _provisioningFetchInProgress = false;
            }
        }
    }

    private async void CapacityTestStartButton_Click(object sender, RoutedEventArgs e)
    {
        var client = _session.RegistrationClient;
        if (client is null)
        {
            return;
        }

        var targetNumber = CapacityTestNumberTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(targetNumber))
        {
            MessageBox.Show("宛先番号を入力してください。");
            return;
        }

        // Text that does not parse or is negative falls back to 5 seconds, so "abc" or "-3"
        // becomes 5, while "0" is kept.
        if (!int.TryParse(CapacityTestHoldSecondsTextBox.Text.Trim(), out var holdSeconds) || holdSeconds < 0)
        {
            holdSeconds = 5;
        }

        // A blank SIP domain makes the registrar host serve as the dial domain.
        var dialDomain = string.IsNullOrWhiteSpace(_config.SipDomain) ? _config.SipRegistrarHost : _config.SipDomain;
        // Built as a UDP endpoint from the registrar settings; host "pbx" with port 5060 gives
        // "udp:pbx:5060".
        var endpoint = SIPSorcery.SIP.SIPEndPoint.ParseSIPEndPoint($"udp:{_config.SipRegistrarHost}:{_config.SipRegistrarPort}");
        // 発信元には、登録で確かめた契約電話番号を使う。
        var contractedNumber = client.ResolvedContractedNumber;

        CapacityTestStartButton.IsEnabled = false;
        CapacityTestStopButton.IsEnabled = true;
        CapacityTestResultText.Text = "結果: 試験中...";

        _capacityTestCts = new CancellationTokenSource();
        var tester = new ConcurrentCallCapacityTester();
        tester.OnLog += AppendLog;
        // A null count means the test is still running, so the text goes back to in progress; a
        // value shows the number of calls completed.
        tester.OnResultUpdated += (int? completedCount) => Dispatcher.BeginInvoke(() =>
        {
            CapacityTestResultText.Text = completedCount.HasValue
                ? $"結果: {completedCount}本"
                : "結果: 試験中...";
        });

        try
        {
            // Runs over the registration client's own transport and local address, so the test
            // calls leave from the same place as the registration.
            await tester.RunAsync(client.Transport, endpoint, client.LocalAddress, dialDomain, _config.SipUsername, _config.SipPassword,
                contractedNumber, targetNumber, TimeSpan.FromSeconds(holdSeconds), _capacityTestCts.Token);
        }
        catch (Exception ex)
        {
            AppendLog($"[契約チャンネル数確認] エラーが発生しました: {ex.Message}");
        }
        finally
        {
            _capacityTestCts?.Dispose();
            _capacityTestCts = null;
            // The start button comes back only if the session is still running, since stopping the
            // network during the test also cancels it.
            CapacityTestStartButton.IsEnabled = _session.IsRunning;
            CapacityTestStopButton.IsEnabled = false;
        }
    }

    private void CapacityTestStopButton_Click(object sender, RoutedEventArgs e)
    {
        _capacityTestCts?.Cancel();
    }

    private void SaveReportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*",
            FileName = $"HikariDenwaPbx試験結果_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            DefaultExt = ".txt",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The list is newest-first, so reversing it writes the file in time order.
            var logLines = LogListBox.Items.Cast<string>().Reverse(); // 古い順に並べ替えて出力する
            File.WriteAllLines(dialog.FileName, logLines);
            AppendLog($"[試験結果レポート] 保存しました: {dialog.FileName}");
        }
        catch (Exception ex)
        {
            AppendLog($"[試験結果レポート] 保存に失敗しました: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // The case-folder prompt appears only after a successful save, because a failure returns
        // above.
        var result = MessageBox.Show("この試験結果を案件フォルダにも記録しますか？", "案件連携", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            RegisterReportToCaseFolder(dialog.FileName);
        }
    }

    private void RegisterReportToCaseFolder(string savedReportPath)
    {
        // 案件フォルダ配下の report に、レポートとその記録を置く。
        var folderDialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "記録先の案件フォルダを選択してください",
        };

        if (folderDialog.ShowDialog() != true)
        {
            return;
        }

        var caseFolderRoot = folderDialog.FolderName;
        // Trailing separators are trimmed first so a folder path ending in a separator still gives
        // its last folder name; "cases\A123\" gives "A123".
        var caseId = Path.GetFileName(caseFolderRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        var summary = ShowSummaryInputDialog($"案件「{caseId}」に記録する一言サマリーを入力してください。");
        // Null means the summary dialog was cancelled; an empty summary is still recorded.
        if (summary is null)
        {
            return;
        }

        try
        {
            var reportDirectory = Path.Combine(caseFolderRoot, "report");
            Directory.CreateDirectory(reportDirectory);

            var destinationFileName = Path.GetFileName(savedReportPath);
            // A report with the same name already in the report folder is replaced.
            File.Copy(savedReportPath, Path.Combine(reportDirectory, destinationFileName), overwrite: true);

            // The record names the tool, the case, a local time with its UTC offset, the summary
            // and the report's file name inside the same report folder.
            var envelope = new ToolReportEnvelope(
                "HikariDenwaPbx",
                caseId,
                DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                summary,
                destinationFileName);
            // The name has second resolution, as the report's own name, so two records made in the
            // same minute keep separate files.
            var envelopeFileName = $"HikariDenwaPbx_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            var envelopeJson = JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(reportDirectory, envelopeFileName), envelopeJson);

            AppendLog($"[案件連携] 案件「{caseId}」のreport配下に記録しました: {envelopeFileName}");
        }
        catch (Exception ex)
        {
            AppendLog($"[案件連携] 記録に失敗しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private string? ShowSummaryInputDialog(string prompt)
    {
        // A modal dialog built in code, owned by the main window and centered on it.
        var dialog = new Window
        {
            Title = "一言サマリー",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = this,
        };

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

        var textBox = new TextBox { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(textBox);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // IsDefault lets Enter act as OK, and IsCancel lets Escape close the dialog with no
        // result.
        var okButton = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelButton = new Button { Content = "キャンセル", Width = 70, IsCancel = true };

        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(buttonPanel);
        dialog.Content = panel;

        string? result = null;
        okButton.Click += (_, _) =>
        {
            result = textBox.Text;
            dialog.DialogResult = true;
        };

        textBox.Focus();
        // Only OK sets DialogResult to true, so Cancel or closing the window returns null and OK
        // returns the text as typed, even when it is empty.
        return dialog.ShowDialog() == true ? result : null;
    }
}
