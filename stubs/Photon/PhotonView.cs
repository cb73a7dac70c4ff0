// Stand-in for Photon.Pun's PhotonView, RpcTarget and IPunObservable: a networked object's ID,
// owner and observed components; an RPC runs the named method on this client when it is a target.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    // Marks a component a view observes (FindObservables).
    public interface IPunObservable { }

    public class PhotonView : MonoBehaviour
    {
        public int sceneViewId;
        public bool isRuntimeInstantiated;
        public List<Component> ObservedComponents = new List<Component>();
        [NonSerialized] private int _viewId; // a copy starts without one, as it is not registered

        // Setting an ID registers the view under it at once, awake or not.
        public int ViewID
        {
            get => _viewId;
            set { PhotonNetwork.Unregister(this); _viewId = value; PhotonNetwork.Register(this); }
        }

        // In a room, what this client spawned is its own; scene objects belong to the master.
        public Player Owner => !PhotonNetwork.InRoom ? null
            : isRuntimeInstantiated ? PhotonNetwork.LocalPlayer : PhotonNetwork.CurrentRoom.Master;

        private void Awake()
        {
            if (_viewId == 0 && sceneViewId != 0) ViewID = sceneViewId;
            else PhotonNetwork.Register(this);
        }

        private void OnDestroy() => PhotonNetwork.Unregister(this);

        // The IPunObservable components under this view, short of those under another view.
        public void FindObservables(bool includeInactive = false)
        {
            ObservedComponents = GetComponentsInChildren<Component>(includeInactive)
                .Where(c => c is IPunObservable && NearestView(c.transform) == this).ToList();
        }

        private static PhotonView NearestView(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var view = t.GetComponent<PhotonView>();
                if (view != null) return view;
            }
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.MasterClient ? PhotonNetwork.IsMasterClient
                : target != RpcTarget.Others && target != RpcTarget.OthersBuffered;
            if (!here) return;
            parameters ??= new object[0];
            bool found = false;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var method = FindMethod(c.GetType(), methodName, parameters);
                if (method == null) continue;
                found = true;
                object result;
                try { result = method.Invoke(c, parameters); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
                if (result is IEnumerator routine) c.StartCoroutine(routine);
            }
            if (!found) Debug.LogError($"PhotonView with ID {ViewID} has no method \"{methodName}\" that takes {parameters.Length} argument(s).");
        }

        private static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
                foreach (var m in type.GetMethods(any))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == args.Length && ps.Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok))
                        return m;
                }
            return null;
        }
    }
}
