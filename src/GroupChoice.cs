namespace RemoteClient;

/// <summary>A dropdown entry. Equality and hashing include both fields.</summary>
public sealed record GroupChoice(string GroupId, string Name)
{
    public override string ToString() => Name;
}
