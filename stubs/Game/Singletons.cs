// Stand-in for the game's singleton bases: MonoSingleton<T>, NetworkSingleton<T> and ScriptableSingleton<T>,
// each with the static I the plugin reads. The newest instance is the one; a destroyed one reads as null.
using PurrNet;
using UnityEngine;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    static T _i;

    protected MonoSingleton() => _i = (T)(object)this;

    public static T I => _i != null ? _i : null;
}

public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkBehaviour
{
    static T _i;

    protected NetworkSingleton() => _i = (T)(object)this;

    public static T I => _i != null ? _i : null;
}

public abstract class ScriptableSingleton<T> : ScriptableObject where T : ScriptableObject
{
    static T _i;

    protected ScriptableSingleton() => _i = (T)(object)this;

    public static T I => _i != null ? _i : null;
}
