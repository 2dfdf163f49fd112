/*
 * Marks players who run this mod through a Photon player custom property, and answers whether a
 * player or actor carries the mark. Publish sets the key to 1 on the local player. Has always
 * treats the local player as marked, and others only if the property holds the int 1. HasActor
 * looks an actor number up in the current room and lets 0, the value ActorOf returns for an
 * unknown owner, pass.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace evderix.Mimic
{
    /// <summary>
    /// 「想像プレハブで演出するのは modded の友達」を決めるための印。
    ///
    /// 誰が見ても変わらない modded の印として、この MOD が入ったときにカスタムプロパティを置く（RPC は使わない）。
    ///
    /// プロパティを置けないクライアントのプレイヤーには印が付かず想像プレハブは作られない
    /// </summary>
    internal static class ModPresence
    {
        internal const string Key = "tpbmf";
        /// <summary>
        /// Only an int equal to 1 counts as the mark.
        /// </summary>
        private const int Value = 1;

        public static void Publish()
        {
            Hashtable properties = new Hashtable();
            properties.Add(Key, Value);
            PhotonNetwork.SetPlayerCustomProperties(properties);

            MimicLog.Info($"ModPresence.Publish: published for actor {PhotonNetwork.LocalPlayer?.ActorNumber}");
        }

        public static bool Has(Player p)
        {
            if (p == null)
                return false;

            // 自分は未登録かもしれないのでプロパティの有無に依存させない
            if (p.IsLocal)
                return true;

            // A missing key or a value of any other type, such as a string, gives false.
            System.Collections.Generic.Dictionary<object, object> properties = p.CustomProperties;
            if (properties != null
                && properties.TryGetValue(Key, out object value)
                && value is int present)
                return present == Value;

            return false;
        }

        // View の持ち主のアクター番号（分からなければ 0）
        public static int ActorOf(PhotonView view)
        {
            if (view == null || view.Owner == null)
                return 0;

            return view.Owner.ActorNumber;
        }

        public static bool HasActor(int actor)
        {
            // 0 は持ち主が分からない場合なので通す
            if (actor == 0)
                return true;

            // Outside a room every nonzero actor fails the check.
            if (!PhotonNetwork.InRoom)
                return false;

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return false;

            return room.Players.TryGetValue(actor, out Player p) && Has(p);
        }
    }
}
