/*
 * Wraps one CertificateEntry for a settings row. The display fields are fixed at creation, Status
 * and StatusBrush are set later and announce each change, and OutgoingOnly writes straight through
 * to the entry and then calls the window's callback.
 */
using System.Windows.Media;
using Shared;

namespace RemoteClient;

/// <summary>One certificate on the Settings tab.</summary>
public sealed class CertRow(CertificateEntry entry) : Bindable
{
    private string _status = "";
    private Brush? _statusBrush;

    public CertificateEntry Entry { get; } = entry;
    public string GroupName { get; init; } = "";
    public string ValidTo { get; init; } = "";
    public string Server { get; init; } = "";
    public Action<CertRow>? OutgoingOnlyChanged { get; init; }

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            Raise(nameof(Status));
        }
    }

    public Brush? StatusBrush
    {
        get => _statusBrush;
        set
        {
            _statusBrush = value;
            Raise(nameof(StatusBrush));
        }
    }

    /// <summary>Bound two-way to the row's box: writes the entry and tells the window.</summary>
    public bool OutgoingOnly
    {
        get => Entry.OutgoingOnly;
        set
        {
            // An unchanged value returns early, so a binding that writes back the same value
            // neither raises the event nor calls the callback.
            if (Entry.OutgoingOnly == value)
            {
                return;
            }

            Entry.OutgoingOnly = value;
            Raise(nameof(OutgoingOnly));
            // The entry already holds the new value when the callback runs.
            OutgoingOnlyChanged?.Invoke(this);
        }
    }
}
