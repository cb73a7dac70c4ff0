using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace BiomePicker.Game;

/// A stage built from copies of other places' content.
internal sealed class CustomStage
{
    /// Moves an object by `by` until disposed. With `wake` it also turns on its inactive parents and
    /// its inactive `_Segment` children for that time.
    private sealed class Lift : IDisposable
    {
        private readonly GameObject _go;
        private readonly Vector3 _by;
        private readonly List<GameObject> _woken = new();

        public Lift(GameObject go, Vector3 by, bool wake)
        {
            _go = go;
            _by = by;
            if (go == null) return;
            if (wake)
            {
                // Parents are recorded child first; Dispose turns them off in reverse, parents
                // last.
                for (var t = go.transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) { _woken.Add(t.gameObject); t.gameObject.SetActive(true); }
                // Segments directly under it that are turned off are woken too.
                foreach (Transform child in go.transform)
                {
                    // Only direct children whose names end in "_Segment" and are currently off are
                    // woken.
                    if (child.gameObject.activeSelf || !child.name.EndsWith("_Segment")) continue;
                    _woken.Add(child.gameObject);
                    child.gameObject.SetActive(true);
                }
            }
            if (by != Vector3.zero) go.transform.position += by;
            // Moves and activations reach physics queries at once rather than at the next
            // simulation step.
            Physics.SyncTransforms();
        }

        public void Dispose()
        {
            // A null object made the constructor record nothing, so there is nothing to undo.
            if (_go == null) return;
            if (_by != Vector3.zero) _go.transform.position -= _by;
            // Only objects this lift turned on are turned off again; ones already active stay
            // active.
            for (var i = _woken.Count - 1; i >= 0; i--) _woken[i].SetActive(false);
            Physics.SyncTransforms();
        }
    }

    public int Slot;
    public MapHandler Map;
    public Scene Scene;
    public Campfire Start;
    public Vector3 Offset;
    public GameObject Shore;
    public VariantPart Today;
    public Transform Home;
    public ulong Seed;
    public System.Func<GameObject, GameObject> CopyToday;
    public GameObject Unit;
    public GameObject Content;
    public GameObject EndCamp;
    public DayNightProfile Sky;

    /// The shore, woken and carried by `Offset` until disposed.
    public IDisposable ShoreAtStart() => new Lift(Shore, Offset, true);

    /// Today's part, carried to `Offset` until disposed.
    public IDisposable SlotHere()
    {
        var today = Today;
        // The shift is the gap between `Offset` and the part's current lift, so the part ends at
        // `Offset`.
        return new Lift(today.Unit, Offset - Stack.LiftOf(today.Unit.transform), false);
    }
}
