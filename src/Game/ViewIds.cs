/*
 * Hands out free Photon scene view IDs, counting down, for copied objects. The used set starts
 * from non-donor views and grows with each ID handed out.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace BiomePicker.Game;

/// Hands out scene view IDs counting down from 8999, skipping every ID held outside donor scenes or
/// registered with Photon.
internal sealed class ViewIds
{
    public const int Top = 8999;

    private readonly HashSet<int> _used = [];
    private int _next = Top;

    public ViewIds()
    {
        foreach (var view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (DonorGuard.IsDonorScene(view.gameObject.scene.name)) continue;
            if (view.sceneViewId != 0) _used.Add(view.sceneViewId);
            if (view.ViewID != 0) _used.Add(view.ViewID);
        }
    }

    /// <summary>
    /// The lowest ID handed out so far, or 9000 if none yet.
    /// </summary>
    public int Lowest => _next + 1;

    /// <summary>
    /// For example, if 8999 is taken it returns 8998 and the next search starts at 8997; reaching 0
    /// throws.
    /// </summary>
    public int Next()
    {
        while (_used.Contains(_next) || PhotonNetwork.GetPhotonView(_next) != null) _next--;
        if (_next <= 0) throw new InvalidOperationException("no free scene view IDs left");
        _used.Add(_next);
        return _next--;
    }
}
