// Stand-in for Photon PUN's PhotonNetwork: a room held in this process, and the callback targets told of it.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();

        static PhotonNetwork()
        {
            UnityEngine.Host.WorldReset += () =>
            {
                lock (Targets)
                    Targets.Clear();
                CurrentRoom = null;
                LocalPlayer = null;
            };
        }

        public static Player LocalPlayer { get; private set; }

        public static Room CurrentRoom { get; private set; }

        public static bool InRoom => CurrentRoom != null;

        public static bool SetPlayerCustomProperties(Hashtable customProperties)
        {
            var local = LocalPlayer;
            if (local == null || customProperties == null)
                return false;
            var changed = new Hashtable();
            foreach (var pair in customProperties)
            {
                local.CustomProperties[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }

            if (InRoom)
                Tell<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(local, changed));
            return true;
        }

        public static void AddCallbackTarget(object target)
        {
            lock (Targets)
                if (target != null && !Targets.Contains(target))
                    Targets.Add(target);
        }

        // Host: the local player joins a new room with the others already in it; targets are told OnJoinedRoom.
        public static Room JoinRoom(Player local, params Player[] others)
        {
            if (local == null)
                throw new ArgumentNullException(nameof(local));
            if (InRoom)
                throw new InvalidOperationException("already in a room; LeaveRoom first");
            var room = new Room();
            room.Players.Add(local.ActorNumber, local);
            foreach (var other in others)
                room.Players.Add(other.ActorNumber, other);
            LocalPlayer = local;
            CurrentRoom = room;
            Tell<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return room;
        }

        // Host: the local player leaves the room; targets are told OnLeftRoom.
        public static void LeaveRoom()
        {
            if (!InRoom)
                return;
            CurrentRoom = null;
            Tell<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        // Calls every target of that interface, on a copy of the list so a callback may add or remove targets.
        internal static void Tell<T>(Action<T> call) where T : class
        {
            object[] targets;
            lock (Targets)
                targets = Targets.ToArray();
            foreach (var target in targets)
                if (target is T t)
                    call(t);
        }
    }
}
