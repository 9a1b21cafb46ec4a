// Stand-in for EZhex1991's EZSoftBone (springy bone chains such as tails): the chain under this object is
// remembered at rest on Awake, and SetRestState puts it back.
using System.Collections.Generic;
using UnityEngine;

namespace EZhex1991.EZSoftBone;

public class EZSoftBone : MonoBehaviour
{
    readonly List<(Transform, Vector3, Quaternion)> _rest = new();

    void Awake() => Remember(transform);

    void Remember(Transform bone)
    {
        for (var i = 0; i < bone.childCount; i++)
        {
            var child = bone.GetChild(i);
            _rest.Add((child, child.localPosition, child.localRotation));
            Remember(child);
        }
    }

    public void SetRestState()
    {
        foreach (var (bone, position, rotation) in _rest)
            if (bone != null) (bone.localPosition, bone.localRotation) = (position, rotation);
    }
}
