using Shared;
using System.Windows.Media;

namespace RemoteClient;

public sealed class HostRow(Services.GroupMember member) : Bindable
{
    public Services.GroupMember Member { get; set; } = member;
    public string GroupName => Member.GroupName;
    public bool IsLegacy => Member.GroupId == "legacy";
    public bool Dirty { get; private set; }

    /// <summary>Whether the metadata for the row has been loaded.</summary>
    bool _known;
    bool _unreadable;
    bool _requirePassword;
    bool _passwordVisible;
    bool _busy;

    string _mode = ModeNone;
    string _password = "";
    string _statusText = L.T("client.cert.state.registering");
    Brush _statusBrush = Brushes.Gray;
    string _note = "";
    Brush _noteBrush = Brushes.Gray;

    public const string ModeNone = "none";
    public const string ModeOwn = "own";
    public const string ModeAuto = "auto";

    public string Mode
    {
        get
        {
            // Legacy rows ignore the stored mode and derive it from RequirePassword alone.
            if (!IsLegacy) return _mode;
            if (!_requirePassword) return ModeNone;
            return ModeOwn;
        }
    }

    public string ModeText
    {
        get
        {
            if (!_known) return "…";
            return Mode switch
            {
                ModeOwn => _unreadable ? L.T("client.pw.mode.ownUnreadable") : L.T("client.pw.mode.own"),
                ModeAuto => L.T("client.pw.mode.auto"),
                _ => L.T("client.pw.mode.none"),
            };
        }
    }

    // rows that are not loaded yet are not editable
    public bool CanEdit => _known && !_busy && (IsLegacy || _mode == ModeOwn);
    public bool CanGenerate => CanEdit && Mode != ModeNone;
    public bool ShowRequireCheck => IsLegacy;

    public bool RequirePassword
    {
        get => _requirePassword;
        set
        {
            if (_requirePassword == value) return;
            _requirePassword = value; Dirty = true;
            // requiring passwords must be visible at once: the generated password has to be readable, not a row of dots
            if (value) _passwordVisible = true;
            RaiseModeChanged();
        }
    }

    public string Password => _password;
    public bool CanShow => _password.Length > 0 || CanGenerate;
    public bool ReadOnly => !CanEdit || Mode == ModeNone || !_passwordVisible;
    public string ShowText => L.T(_passwordVisible ? "client.pw.hide" : "client.pw.show");

    public string PasswordText
    {
        get
        {
            if (_password.Length == 0) return "";
            // The mask is capped at 12 dots so it doesn't reveal the length: a 20-character
            // password still shows 12.
            return _passwordVisible ? _password : new('•', Math.Min(_password.Length, 12));
        }
        set
        {
            // A masked row shows bullets, so ReadOnly blocks writes while hidden; otherwise a
            // bound write-back could replace the password with dots.
            if (ReadOnly || value == _password) return;
            _password = value; Dirty = true;
            RaiseAll(nameof(Password), nameof(CanShow));
        }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; Raise(nameof(StatusText)); }
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        set { _statusBrush = value; Raise(nameof(StatusBrush)); }
    }

    public string Note
    {
        get => _note;
        set { _note = value; RaiseAll(nameof(Note), nameof(HasNote)); }
    }

    public Brush NoteBrush
    {
        get => _noteBrush;
        set { _noteBrush = value; Raise(nameof(NoteBrush)); }
    }

    public bool HasNote => _note.Length > 0;

    public bool Busy
    {
        get => _busy;
        set { _busy = value; RaiseModeChanged(); }
    }

    /// <summary>Flips a readable password between masked and shown.</summary>
    public void TogglePasswordVisible()
    {
        _passwordVisible = !_passwordVisible;
        RaiseModeChanged();
    }

    /// <summary>An explicit set — generate or password-window input.</summary>
    public void SetPassword(string value, bool show)
    {
        _password = value; Dirty = true;
        if (show) _passwordVisible = true;
        RaiseModeChanged();
    }

    public void Apply(string passwordMode, bool requiresPassword, string? password)
    {
        // Loaded values replace any local edits, so the row is no longer dirty.
        _known = true; Dirty = false;
        // An unrecognised mode string falls back on the flag: "x" with requiresPassword true
        // becomes own, otherwise none.
        _mode = passwordMode is ModeOwn or ModeAuto or ModeNone ? passwordMode : requiresPassword ? ModeOwn : ModeNone;
        _requirePassword = requiresPassword;
        // a host that requires a password without returning one: its password is unreadable
        _unreadable = Mode == ModeOwn && requiresPassword && password is null;
        // A none-mode row never keeps a password, even if one was returned.
        if (Mode == ModeNone) _password = "";
        else _password = password ?? "";
        RaiseModeChanged();
    }

    /// <summary>
    /// These properties all derive from the same fields, so any state change has to notify all of
    /// them.
    /// </summary>
    void RaiseModeChanged() => RaiseAll(nameof(Mode), nameof(ModeText), nameof(CanEdit), nameof(CanGenerate), nameof(CanShow),
        nameof(ReadOnly), nameof(ShowText), nameof(PasswordText), nameof(Password), nameof(RequirePassword));
}
