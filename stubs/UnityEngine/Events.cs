// Stand-in for UnityEngine.Events: an event that calls its listeners in the order they were added.
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

public class UnityEvent<T0>
{
    private readonly List<UnityAction<T0>> listeners = new();

    public void AddListener(UnityAction<T0> call) => listeners.Add(call);

    public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

    public void Invoke(T0 arg0)
    {
        foreach (var listener in listeners.ToArray())
        {
            listener(arg0);
        }
    }
}
