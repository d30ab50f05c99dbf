/*
 * A WPF control that runs one extension's phone panel. It keeps a small call state machine, sets
 * buttons, status lamp and ringtone from that state, and passes user actions to an
 * ExtensionCallAgent (outbound calls, DTMF, pan) and a PbxLineManager (shared incoming calls that
 * a panel claims). Calls can only be placed or answered after Attach, and Detach unsubscribes and
 * returns the panel to Stopped. Handlers for agent and manager events post their work through
 * Dispatcher.BeginInvoke before they touch state or controls. The chosen incoming and outgoing
 * numbers live in fields, so they outlast a Detach and are sent to the services again on the next
 * Attach.
 */
using System.Windows;
using System.Windows.Controls;
using HikariDenwa.Core.Theme;

namespace HikariDenwaPbx;

public partial class ExtensionPanel : UserControl
{
    /// <summary>
    /// Placeholder that is always the first item in both number combo boxes. Choosing it maps to a
    /// null number, which means no incoming filter and the agent's default caller number.
    /// </summary>
    private const string UnassignedNumberLabel = "(未設定)";

    public string ExtensionId { get => _extensionId; }

    private readonly string _extensionId;
    private readonly KnownNumbersRegistry _numbersRegistry;
    private ExtensionCallAgent? _callAgent;
    private PbxLineManager? _lineManager;

    private CallState _state = CallState.Stopped;
    /// <summary>
    /// Id of the call currently offered to this panel. It is set when an offer is accepted for
    /// ringing and cleared whenever the state returns to Stopped or Idle.
    /// </summary>
    private string? _ringingCallId;
    /// <summary>
    /// Set only after this panel wins TryClaimIncomingCall, so that a later withdrawal of the same
    /// call id does not knock the panel back to Idle.
    /// </summary>
    private string? _claimedCallId;
    private string? _assignedNumber;
    private string? _outgoingNumber;

    private enum CallState
    {
        Stopped,
        Idle,
        Calling,
        RingingIncoming,
        TalkingOutbound,
        TalkingIncomingClaimed
    }

    public event Action<ExtensionPanel>? StateChanged;

    public string CurrentStateLabel => StateText.Text;

    public bool IsIncomingRinging => _state == CallState.RingingIncoming;

    public ExtensionPanel(string extensionId, KnownNumbersRegistry numbersRegistry)
    {
        InitializeComponent();
        _extensionId = extensionId;
        _numbersRegistry = numbersRegistry;

        // The group name is unique per extension, so the pan radios of several panels on one
        // window do not uncheck each other.
        PanLeftRadio.GroupName = PanCenterRadio.GroupName = PanRightRadio.GroupName = "AudioPan_" + extensionId;

        // The refresh posts to the dispatcher instead of touching the combo boxes directly.
        _numbersRegistry.Changed += RefreshNumberComboBoxes;
        RefreshNumberComboBoxes();

        SetState(CallState.Stopped);
    }

    public void Attach(ExtensionCallAgent callAgent, PbxLineManager lineManager)
    {
        _callAgent = callAgent;
        _lineManager = lineManager;

        _callAgent.OnLog += AppendLog;
        _callAgent.OnCallStateChanged += OnOutboundCallStateChanged;
        _lineManager.OnIncomingCallOffered += OnIncomingCallOffered;
        _lineManager.OnIncomingCallWithdrawn += OnIncomingCallWithdrawn;
        _lineManager.OnCallStateChanged += OnClaimedCallStateChanged;

        // パンの設定
        switch (_callAgent.Pan)
        {
            case AudioPan.Left: PanLeftRadio.IsChecked = true; break;
            case AudioPan.Right: PanRightRadio.IsChecked = true; break;
            default: PanCenterRadio.IsChecked = true; break;
        }

        // Pushes the stored selections to the new services. A null incoming number clears any
        // filter. The outgoing number is sent only when set, so the agent otherwise keeps its own
        // default.
        _lineManager.SetExtensionAssignedNumber(_extensionId, _assignedNumber);
        if (_outgoingNumber != null) _callAgent.SetCallerNumber(_outgoingNumber);
        RefreshNumberComboBoxes();

        SetState(CallState.Idle);
    }

    public void Detach()
    {
        if (_callAgent != null)
        {
            _callAgent.OnLog -= AppendLog;
            _callAgent.OnCallStateChanged -= OnOutboundCallStateChanged;
        }
        if (_lineManager != null)
        {
            _lineManager.OnIncomingCallOffered -= OnIncomingCallOffered;
            _lineManager.OnIncomingCallWithdrawn -= OnIncomingCallWithdrawn;
            _lineManager.OnCallStateChanged -= OnClaimedCallStateChanged;
        }

        _callAgent = null;
        _lineManager = null;
        _ringingCallId = null;
        SetState(CallState.Stopped);
    }

    private void PanRadio_Checked(object sender, RoutedEventArgs e)
    {
        _callAgent?.ApplyPanToActiveCall(SelectedPan);
        UpdateRingtone();
    }

    /// <summary>
    /// Left takes precedence over Right, and Center is the result when neither of them is checked.
    /// </summary>
    private AudioPan SelectedPan => PanLeftRadio.IsChecked == true ? AudioPan.Left : PanRightRadio.IsChecked == true ? AudioPan.Right : AudioPan.Center;

    private void AppendLog(string message)
    {
        // The timestamp is taken when the message arrives, before the post. Each line is inserted
        // at index 0, so the newest entry stays on top.
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        Dispatcher.BeginInvoke(() =>
        {
            LogListBox.Items.Insert(0, line);
            LogListBox.ScrollIntoView(LogListBox.Items[0]);
        });
    }

    /// <summary>
    /// The only place the state changes. For example, Calling enables just Hangup and lights the
    /// lamp as Talking. Entering Stopped or Idle also clears the caller id text and both call ids,
    /// and every change re-evaluates the ringtone and raises StateChanged.
    /// </summary>
    private void SetState(CallState state)
    {
        _state = state;

        StateText.Text = state switch
        {
            CallState.Stopped => "未開始",
            CallState.Idle => "待機中",
            CallState.Calling => "発信中",
            CallState.RingingIncoming => "着信中",
            CallState.TalkingOutbound => "通話中(発信)",
            CallState.TalkingIncomingClaimed => "通話中(着信)",
            _ => ""
        };

        CallButton.IsEnabled = state == CallState.Idle;
        AnswerButton.IsEnabled = state == CallState.RingingIncoming;
        HangupButton.IsEnabled = state is CallState.Calling or CallState.TalkingOutbound or CallState.TalkingIncomingClaimed;
        SendDtmfButton.IsEnabled = state == CallState.TalkingOutbound;

        StatusProps.SetState(StatusLamp, state switch
        {
            CallState.RingingIncoming => StatusState.Ringing,
            CallState.Calling or CallState.TalkingOutbound or CallState.TalkingIncomingClaimed => StatusState.Talking,
            _ => StatusState.Idle
        });

        if (state is CallState.Stopped or CallState.Idle)
        {
            CallerIdDisplayText.Text = "";
            _claimedCallId = null;
            _ringingCallId = null;
        }

        UpdateRingtone();
        StateChanged?.Invoke(this);
    }

    /// <summary>
    /// Requests a ringtone at the selected pan only while ringing with the checkbox ticked, and
    /// passes null otherwise. The request is keyed by this panel instance.
    /// </summary>
    private void UpdateRingtone() =>
        LocalRingtone.SetRequest(this,
            _state == CallState.RingingIncoming && RingtoneCheckBox.IsChecked == true ? SelectedPan : null);

    private void RingtoneCheckBox_Changed(object sender, RoutedEventArgs e) => UpdateRingtone();

    private void OnOutboundCallStateChanged(bool active)
    {
        // A false report returns the panel to Idle whatever state it was in.
        Dispatcher.BeginInvoke(() =>
            SetState(active ? CallState.TalkingOutbound : CallState.Idle));
    }

    private void OnIncomingCallOffered(string callId, string fromUri, string calledNumber)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Only an Idle panel accepts an offer. With no assigned number it rings for any called
            // number; otherwise calledNumber must match exactly.
            if (_state != CallState.Idle) return;
            if (_assignedNumber != null && _assignedNumber != calledNumber) return;

            _ringingCallId = callId;
            CallerIdDisplayText.Text = ExtractCallerNumber(fromUri);

            AppendLog($"[着信] {fromUri} から {calledNumber} 宛の着信がありました。");
            SetState(CallState.RingingIncoming);
        });
    }

    private void RefreshNumberComboBoxes()
    {
        Dispatcher.BeginInvoke(() =>
        {
            PopulateNumberComboBox(IncomingNumberComboBox, _assignedNumber);
            PopulateNumberComboBox(OutgoingNumberComboBox, _outgoingNumber);
        });
    }

    /// <summary>
    /// If currentValue is no longer in the registry, the selection falls back to the placeholder
    /// while the field keeps its old value.
    /// </summary>
    private void PopulateNumberComboBox(ComboBox comboBox, string? currentValue)
    {
        comboBox.Items.Clear();
        comboBox.Items.Add(UnassignedNumberLabel);
        foreach (var number in _numbersRegistry.GetAllNumbers()) comboBox.Items.Add(number);
        comboBox.SelectedItem = currentValue != null && comboBox.Items.Contains(currentValue)
            ? currentValue
            : UnassignedNumberLabel;
    }

    private void SetIncomingNumberButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = IncomingNumberComboBox.SelectedItem as string;
        _assignedNumber = selected == null || selected == UnassignedNumberLabel ? null : selected;
        _lineManager?.SetExtensionAssignedNumber(_extensionId, _assignedNumber);
        AppendLog(_assignedNumber == null
            ? "[着信番号] 未設定にしました（全番号の着信に応答します）。"
            : $"[着信番号] {_assignedNumber} 宛の着信のみに応答するよう設定しました。");

        // Choosing an incoming number also makes it the outgoing number, and the placeholder
        // resets both to null.
        ApplyOutgoingNumber(_assignedNumber);
    }

    private void SetOutgoingNumberButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = OutgoingNumberComboBox.SelectedItem as string;
        ApplyOutgoingNumber(selected == null || selected == UnassignedNumberLabel ? null : selected);
    }

    private void ApplyOutgoingNumber(string? number)
    {
        _outgoingNumber = number;
        _callAgent?.SetCallerNumber(number);
        // The combo box shows the number only when the registry list contains it, and shows the
        // placeholder otherwise.
        OutgoingNumberComboBox.SelectedItem = number != null && OutgoingNumberComboBox.Items.Contains(number)
            ? number
            : UnassignedNumberLabel;
        AppendLog(number == null
            ? "[発信番号] 未設定にしました（既定の番号で発信します）。"
            : $"[発信番号] {number} を発信者番号として発信するよう設定しました。");
    }

    private static string ExtractCallerNumber(string fromUri)
    {
        // For "<sip:1234@host>" the group gives "1234". Without a sip: or sips: scheme the whole
        // URI is shown, and "anonymous" in any case becomes the withheld-number label.
        var match = System.Text.RegularExpressions.Regex.Match(fromUri, @"sips?:([^@>;\s]+)");
        var number = match.Success ? match.Groups[1].Value : fromUri;
        return number.Equals("anonymous", StringComparison.OrdinalIgnoreCase) ? "非通知" : number;
    }

    private void OnIncomingCallWithdrawn(string callId)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A withdrawal of the call this panel claimed is ignored. Any other panel still
            // ringing for that id returns to Idle.
            if (_claimedCallId == callId) return;
            if (_state == CallState.RingingIncoming && _ringingCallId == callId)
            {
                _ringingCallId = null;
                SetState(CallState.Idle);
            }
        });
    }

    private void OnClaimedCallStateChanged(string? extensionId, bool active)
    {
        // The manager raises this for every subscribed panel, so it is filtered by extension id
        // before anything is posted.
        if (extensionId != _extensionId) return;
        Dispatcher.BeginInvoke(() =>
        {
            SetState(active ? CallState.TalkingIncomingClaimed : CallState.Idle);
        });
    }

    /// <summary>
    /// An async void handler, so any exception from PlaceCallAsync has to be caught here.
    /// </summary>
    private async void CallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_callAgent == null) return;
        var dest = DestinationTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(dest)) { MessageBox.Show("発信先の電話番号を入力してください。"); return; }

        SetState(CallState.Calling);
        try
        {
            await _callAgent.PlaceCallAsync(dest);
        }
        catch (Exception ex)
        {
            AppendLog($"[発信] エラーが発生しました: {ex.Message}");
        }
        finally
        {
            // The panel reverts only if no call is active and it is still Calling. If the agent
            // already reported TalkingOutbound, or Detach nulled the agent (the pattern fails on
            // null), the state is left alone.
            if (_callAgent is { IsCallActive: false } && _state == CallState.Calling)
                SetState(CallState.Idle);
        }
    }

    private async void AnswerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lineManager == null) return;

        // The manager decides which extension gets the call; false means another extension won the
        // claim.
        if (!_lineManager.TryClaimIncomingCall(_extensionId))
        {
            AppendLog("[応答] 他の内線が先に応答しました。");
            return;
        }

        // Recorded before the await so that a withdrawal posted during answering is ignored by
        // this panel.
        _claimedCallId = _ringingCallId;
        AnswerButton.IsEnabled = false;

        try
        {
            await _lineManager.AnswerClaimedCallAsync(_extensionId, SelectedPan);
        }
        catch (Exception ex)
        {
            AppendLog($"[応答] エラーが発生しました: {ex.Message}");
        }
        finally
        {
            // Posted at Background priority so that state posts already queued, such as the
            // claimed call becoming active, run first. If the panel is still ringing after that,
            // answering produced no call and the panel resets to Idle.
            Dispatcher.BeginInvoke(() =>
            {
                if (_state == CallState.RingingIncoming)
                {
                    _claimedCallId = null;
                    _ringingCallId = null;
                    SetState(CallState.Idle);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void HangupButton_Click(object sender, RoutedEventArgs e)
    {
        // The hang-up path follows who owns the call: the agent for outbound calls, the line
        // manager for a claimed incoming call. In any other state nothing happens.
        switch (_state)
        {
            case CallState.Calling:
            case CallState.TalkingOutbound:
                _callAgent?.Hangup();
                break;
            case CallState.TalkingIncomingClaimed:
                _lineManager?.HangupClaimedCall(_extensionId);
                break;
        }
    }

    private async void SendDtmfButton_Click(object sender, RoutedEventArgs e)
    {
        if (_callAgent == null) return;
        var digits = DtmfTextBox.Text.Trim();
        if (string.IsNullOrEmpty(digits)) return;

        // Disabled during sending to prevent overlapping sends. Afterwards it is re-enabled only
        // if the outbound call is still in progress.
        SendDtmfButton.IsEnabled = false;
        try
        {
            await _callAgent.SendDtmfDigitsAsync(digits);
        }
        catch (Exception ex)
        {
            AppendLog($"[DTMF] 送信エラー: {ex.Message}");
        }
        finally
        {
            SendDtmfButton.IsEnabled = _state == CallState.TalkingOutbound;
        }
    }
}
