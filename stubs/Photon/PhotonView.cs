/*
 * Stand-in for Photon PUN's PhotonView (and MonoBehaviourPun): a networked object's identity
 * and its RPCs. View ids follow the stand-in's convention: a character's view is
 * actor * 1000 + 1 and belongs to that actor; ids 1..999 are scene objects owned by the master
 * client. Views register by ViewID when it is set and unregister in OnDestroy, so the RPCs the
 * relay delivers find "the view with the same id" in every process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        int _viewId;

        /// <summary>The view's network id; setting it registers the view under that id.</summary>
        public int ViewID
        {
            get => _viewId;
            set
            {
                PhotonView old;
                if (_viewId != 0 && Views.TryGetValue(_viewId, out old) && ReferenceEquals(old, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        /// <summary>The live view with this id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            PhotonView v;
            if (!Views.TryGetValue(viewID, out v)) return null;
            if (v == null) { Views.Remove(viewID); return null; }
            return v;
        }

        /// <summary>The player with actor ViewID / 1000, or the master client for scene views (id below 1000).</summary>
        public Player Owner
        {
            get
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room == null) return null;
                return ViewID >= 1000 ? room.GetPlayer(ViewID / 1000) : PhotonNetwork.MasterClient;
            }
        }

        public int OwnerActorNr => ViewID >= 1000 ? ViewID / 1000 : (PhotonNetwork.MasterClient?.ActorNumber ?? 0);

        public bool IsMine => Owner != null && ReferenceEquals(Owner, PhotonNetwork.LocalPlayer);

        /// <summary>
        /// Calls the [PunRPC] method of this name on the view's components in every process the
        /// target includes: here in the next Dispatch, elsewhere on the view with the same id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, target, parameters);
        }

        void OnDestroy()
        {
            PhotonView v;
            if (_viewId != 0 && Views.TryGetValue(_viewId, out v) && ReferenceEquals(v, this)) Views.Remove(_viewId);
        }

        /// <summary>
        /// Runs the [PunRPC] method named methodName (any visibility, declared on any component of
        /// this GameObject or its base types) that takes args.Length parameters of matching types.
        /// </summary>
        internal void ExecuteRpc(string methodName, object[] args)
        {
            args = args ?? new object[0];
            foreach (var c in gameObject.GetComponents<Component>())
            {
                if (c == null) continue;
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                                                   | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true) || !Accepts(m, args)) continue;
                        try { m.Invoke(m.IsStatic ? null : c, args); }
                        catch (Exception e) { PhotonNetwork.LogError("RPC " + methodName + " threw: " + PhotonNetwork.Describe(e)); }
                        return;
                    }
                }
            }
            PhotonNetwork.LogError("no [PunRPC] method " + methodName + " taking " + args.Length + " arguments on view " + ViewID);
        }

        static bool Accepts(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                Type p = ps[i].ParameterType;
                if (args[i] == null ? p.IsValueType && Nullable.GetUnderlyingType(p) == null : !p.IsInstanceOfType(args[i]))
                    return false;
            }
            return true;
        }
    }

    /// <summary>A MonoBehaviour with a cached photonView (the PhotonView on its GameObject).</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _pv;

        public PhotonView photonView
        {
            get
            {
                if (_pv == null) _pv = GetComponent<PhotonView>();
                return _pv;
            }
        }
    }
}
