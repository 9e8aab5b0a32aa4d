/*
 * Lets row objects notify bound views. Raise fires PropertyChanged for one name, and RaiseAll
 * fires it for each name in turn when one change alters several shown values.
 */
using System.ComponentModel;

namespace RemoteClient;

/// <summary>Base of the rows the windows bind to.</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected void RaiseAll(params string[] propertyNames)
    {
        foreach (string name in propertyNames)
        {
            Raise(name);
        }
    }
}
