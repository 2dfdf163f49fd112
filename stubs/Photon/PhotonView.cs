// Stand-in for Photon PUN's PhotonView: a network id and its owner, found by id among live views.
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun
{
    public partial class PhotonView : UnityEngine.MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        private int _viewId;

        static PhotonView()
        {
            UnityEngine.Host.WorldReset += () =>
            {
                lock (Views)
                    Views.Clear();
            };
        }

        // Host: setting the id registers this view under it, so Find returns it.
        public int ViewID
        {
            get => _viewId;
            set
            {
                lock (Views)
                {
                    if (_viewId != 0 && Views.TryGetValue(_viewId, out var old) && ReferenceEquals(old, this))
                        Views.Remove(_viewId);
                    _viewId = value;
                    if (value != 0)
                        Views[value] = this;
                }
            }
        }

        // Host: the player who owns this view.
        public Player Owner { get; set; }

        public static PhotonView Find(int viewID)
        {
            lock (Views)
            {
                if (!Views.TryGetValue(viewID, out var view))
                    return null;
                // Unity's null rule: a destroyed view is gone.
                if (view == null)
                {
                    Views.Remove(viewID);
                    return null;
                }

                return view;
            }
        }
    }
}
