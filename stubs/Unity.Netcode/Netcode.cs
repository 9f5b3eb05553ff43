// Stand-in for Unity's netcode (Unity.Netcode). This machine is the host: it is the server and
// its own client 0, it owns every object, and an RPC runs as a plain call on it. Spawning a
// NetworkObject gives it an id and calls OnNetworkSpawn on its NetworkBehaviours; a
// NetworkVariable raises OnValueChanged (previous, current) when its value changes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode;

public struct NetworkTime
{
    public double Time { get; internal set; }
}

public sealed class NetworkManager : MonoBehaviour
{
    private readonly List<ulong> connectedClients = new();
    private ulong nextObjectId;

    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }

    /// <summary>The host's clock is the frame clock.</summary>
    public NetworkTime ServerTime => new() { Time = UnityEngine.Time.timeAsDouble };

    public IReadOnlyList<ulong> ConnectedClientsIds => connectedClients;

    private void Awake() => Singleton = this;

    private void OnDestroy()
    {
        if (Singleton == (object)this)
        {
            Singleton = null;
        }
    }

    /// <summary>Starts this machine as the server and its own first client.</summary>
    public bool StartHost()
    {
        IsServer = true;
        connectedClients.Clear();
        // The host is its own client 0.
        connectedClients.Add(0);
        return true;
    }

    /// <summary>A remote player's game joining the host (the host's part: there is no transport here).</summary>
    public void ConnectClient(ulong clientId)
    {
        if (!connectedClients.Contains(clientId))
        {
            connectedClients.Add(clientId);
        }
    }

    internal ulong NextObjectId() => ++nextObjectId;
}

public sealed class NetworkObject : MonoBehaviour
{
    public bool IsSpawned { get; private set; }
    public ulong NetworkObjectId { get; private set; }

    /// <summary>Its NetworkBehaviours: those on this object and below it, up to another NetworkObject.</summary>
    private IEnumerable<NetworkBehaviour> Behaviours() =>
        GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>(true) == this);

    public void Spawn(bool destroyWithScene = false)
    {
        var manager = NetworkManager.Singleton;
        if (IsSpawned || manager == null || !manager.IsServer)
        {
            throw new NotServerException("Only a started server can spawn an object, and only once.");
        }
        NetworkObjectId = manager.NextObjectId();
        IsSpawned = true;
        foreach (var behaviour in Behaviours().ToArray())
        {
            behaviour.OnNetworkSpawn();
        }
    }

    // A spawned object that is destroyed is despawned first.
    private void OnDestroy() => Despawn(false);

    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned)
        {
            return;
        }
        foreach (var behaviour in Behaviours().ToArray())
        {
            behaviour.OnNetworkDespawn();
        }
        IsSpawned = false;
        if (destroy)
        {
            Destroy(gameObject);
        }
    }
}

public sealed class NotServerException(string message) : Exception(message);

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

    /// <summary>The host owns every object.</summary>
    public bool IsOwner => IsServer;

    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

    public virtual void OnNetworkSpawn()
    {
    }

    public virtual void OnNetworkDespawn()
    {
    }

    public virtual void OnDestroy()
    {
    }
}

public enum NetworkVariableReadPermission
{
    Everyone,
    Owner,
}

public enum NetworkVariableWritePermission
{
    Server,
    Owner,
}

public class NetworkVariable<T>
{
    public delegate void OnValueChangedDelegate(T previousValue, T newValue);

    public OnValueChangedDelegate OnValueChanged;

    private T value;

    public NetworkVariable(T value = default,
        NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
    {
        this.value = value;
    }

    public T Value
    {
        get => value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(this.value, value))
            {
                return;
            }
            var previous = this.value;
            this.value = value;
            OnValueChanged?.Invoke(previous, value);
        }
    }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ServerRpcAttribute : Attribute
{
    public bool RequireOwnership = true;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ClientRpcAttribute : Attribute
{
}

public struct ServerRpcReceiveParams
{
    public ulong SenderClientId;
}

public struct ServerRpcParams
{
    /// <summary>An RPC called on the host comes from the host's own client, 0.</summary>
    public ServerRpcReceiveParams Receive;
}
