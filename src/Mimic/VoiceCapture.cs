using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using evderix.Mimic.Logic;
using UnityEngine;

namespace evderix.Mimic;

/// <summary>
/// Collects teammates' voice frames and the local player's, cuts them into phrases per actor and
/// sample rate, and stores them in Bank. The decode thread only enqueues. All cutting and bank
/// changes happen in PumpCore on the main thread, so the dictionaries below need no locks.
/// </summary>
internal static class VoiceCapture
{
    public static VoiceBank Bank { get; } = new();

    // Packets come in from Photon's decode thread. A full phrase is a couple of kilobytes,
    // so this only bounds runaway growth if the pump were ever stopped.
    private const int MaxQueued = 2000;

    private static volatile bool _installed;
    private static bool _callbacksRegistered;
    private static readonly RoomEvents Events = new();
    private static readonly Action PumpAction = PumpCore;
    private static readonly ConcurrentQueue<Packet> Queue = new();
    private static readonly ConcurrentDictionary<RemoteVoiceLink, RemoteStream> Streams = new();
    /// <summary>
    /// Keyed by actor and rate, so audio at two sample rates from one player never ends up in the
    /// same phrase.
    /// </summary>
    private static readonly Dictionary<(int actor, int rate), Cut> Cutters = new();
    private static readonly Dictionary<int, int> PhrasesCut = new();
    private static readonly HashSet<int> IgnoredLogged = new();
    private static int _queued;
    private static int _dropped;

    // The decode thread must not see an exception, but swallowing one makes the whole feature stop
    // with no trace. It is parked here and re-raised on the main thread (PumpCore), where
    // MimicGuard handles it.
    private static Exception _offThreadError;
    /// <summary>
    /// Raised on every clear, so the once-per-match logging on each stream runs again after a new
    /// match.
    /// </summary>
    private static int _match = 1;

    private static bool _wasMainMenu;
    private static int _mainThread;

    public static void Install(Harmony h) => MimicGuard.Run("capture install", () => InstallCore(h));

    private static void InstallCore(Harmony h)
    {
        if (_installed)
            return;
        if (!MimicSettings.Current.Enabled)
            return;
        _mainThread = Thread.CurrentThread.ManagedThreadId;

        // Only Link is needed: every remote stream passes through it, and everything else
        // is fed from here.
        h.Patch(Find(typeof(Speaker), "Link", typeof(RemoteVoiceLink)),
            postfix: Hook(nameof(LinkPostfix)));
        // Each player's cache is private to a match, and any path by which a new match could begin
        // that did not clear it would come back as someone else's lines. Session leave happens on
        // both exits to the menu, so it holds for a join as well as for hosting.
        h.Patch(Find(typeof(SemiFunc), nameof(SemiFunc.OnSessionLeave)),
            postfix: Hook(nameof(SessionLeavePostfix)));
        _installed = true;
    }

    private static MethodInfo Find(Type type, string name, params Type[] args)
        => type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, args, null)
           ?? throw new MissingMethodException(type.FullName, name);

    private static HarmonyMethod Hook(string name) =>
        new(typeof(VoiceCapture).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

    // A failure here is caught by the guard rather than left to fall over the caller.
    public static void Pump()
    {
        if (_installed)
            MimicGuard.Run("capture pump", PumpAction);
    }

    private static void PumpCore()
    {
        // Exchange takes the error and clears it in one step, so a parked error is raised once and
        // not on every later pump.
        if (Interlocked.Exchange(ref _offThreadError, null) is { } off)
            throw new InvalidOperationException("audio thread failed", off);

        // Registration waits for the first pump. A room joined before then gets no OnJoinedRoom,
        // so presence is published here instead.
        if (!_callbacksRegistered)
        {
            _callbacksRegistered = true;
            PhotonNetwork.AddCallbackTarget(Events);
            if (PhotonNetwork.InRoom)   // joined before this mod finished loading
                ModPresence.Publish();
        }

        var inMenu = RunManager.instance != null && SemiFunc.IsMainMenu();
        // Clears only on entering the menu, not on every frame spent there.
        if (inMenu && !_wasMainMenu)
            ClearCore("main menu");
        _wasMainMenu = inMenu;
        var closed = inMenu || RunManager.instance == null;

        var now = Time.realtimeSinceStartup;

        // Queued packets are always drained; while closed they are discarded.
        while (Queue.TryDequeue(out var p))
        {
            Interlocked.Decrement(ref _queued);
            if (!closed)
                Handle(in p, now);
        }

        if (closed)
            return;

        // A mic that goes quiet never delivers the frame that would close a phrase, so a phrase would
        // sit half-open until the next time the player spoke.
        CloseGaps(now);
    }

    private static void Handle(in Packet p, float now)
    {
        int actor;
        float gain;

        if (p.Remote is { } s)
        {
            // Unity's null check is true for a destroyed component, so the actor link is dropped
            // and resolved again on this packet.
            if (s.Actor >= 0 && s.Voice == null)
            {
                s.Actor = -1;   // the object behind it was recreated
                s.Warned = false;
            }

            if (s.Actor < 0 && !Resolve(s))
                return;
            actor = s.Actor;

            // Only players running this mod are worth keeping. Everyone else is discarded entirely,
            // with nothing cut and nothing buffered.
            if (!ModPresence.HasActor(actor))
            {
                IgnoredLogged.Add(actor);
                return;
            }

            gain = s.Voice != null ? s.Voice.microphoneVolumeMultiplier : 1f;
            LogStreamFormat(s, gain);
        }
        else
        {
            actor = LocalActor();
            gain = 1f;
        }

        // An end-only packet has no samples, but it still flushes the cutter for its key below.
        var key = (actor, p.Rate);
        if (p.Samples is { Length: > 0 })
        {
            var cut = CutFor(key);
            cut.Cutter.Push(p.Samples, gain);
            cut.LastFrame = now;
        }

        // LastFrame is zeroed so that CloseGaps does not flush this phrase a second time.
        if (p.End && Cutters.TryGetValue(key, out var done))
        {
            done.Cutter.Flush();
            done.LastFrame = 0;
        }
    }

    // Joins the stream to a player through its view id or, failing that, through the speaker's
    // own object. An id that does not resolve yet is retried with the next packet.
    private static bool Resolve(RemoteStream s)
    {
        PlayerVoiceChat? voice = null;

        if (s.ViewId > 0)
        {
            var view = PhotonView.Find(s.ViewId);
            if (view != null)
                voice = view.GetComponent<PlayerVoiceChat>();
        }

        // In the instantiation buffer, so reachable before Photon finishes creating the object.
        if (voice == null && s.Speaker != null)
            voice = s.Speaker.GetComponent<PlayerVoiceChat>();

        var owner = voice != null && voice.photonView != null ? voice.photonView.Owner : null;
        if (owner == null || owner.ActorNumber <= 0)
        {
            if (!s.Warned)
            {
                s.Warned = true;
            }

            return false;
        }

        s.Voice = voice;
        s.Actor = owner.ActorNumber;
        return true;
    }

    // The local player is found through their own voice chat's view.
    private static int LocalActor()
    {
        var self = PlayerVoiceChat.instance;
        return ModPresence.ActorOf(self != null ? self.photonView : null);
    }

    private static Cut CutFor((int actor, int rate) key)
    {
        if (Cutters.TryGetValue(key, out var c))
            return c;
        // The cutter keeps the settings object that is current when the cutter is made.
        var cutter = new PhraseCutter(key.rate, MimicSettings.Current);
        var actor = key.actor;
        // The actor is copied to a local so the handler binds this key's actor.
        cutter.PhraseReady += phrase => OnPhrase(actor, phrase);
        return Cutters[key] = new Cut(cutter);
    }

    private static void OnPhrase(int actor, Phrase phrase)
    {
        Bank.Add(actor, phrase);
        PhrasesCut[actor] = PhrasesCut.TryGetValue(actor, out var count) ? count + 1 : 1;
    }

    private static void CloseGaps(float now)
    {
        var gap = MimicSettings.Current.PhraseSilenceClose;
        foreach (var c in Cutters.Values)
        {
            // A LastFrame of 0 means nothing is open. For example, with a gap of 0.5 and a last
            // frame at 10.0, the flush happens on the first pump at or after 10.5.
            if (c.LastFrame > 0 && now - c.LastFrame >= gap)
            {
                c.LastFrame = 0;
                c.Cutter.Flush();
            }
        }
    }

    // Every place a level could end comes here, because the cache is what stands between one
    // player's run and the next player's level.
    public static void Clear() => ClearCore("requested");

    private static void ClearCore(string why)
    {
        while (Queue.TryDequeue(out _))
            Interlocked.Decrement(ref _queued);
        Cutters.Clear();
        Bank.ClearAll();
        PhrasesCut.Clear();
        IgnoredLogged.Clear();
        // Streams keep their LoggedMatch, so a new value makes them log again.
        _match++;
        MimicGuard.Reset();
    }

    private static void Safe(string where, Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
        }
    }

    private static void ForgetActor(int actor)
    {
        Bank.Clear(actor);
        PhrasesCut.Remove(actor);
        IgnoredLogged.Remove(actor);
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        // Dropping the cutters discards any half-cut phrase instead of emitting it.
        var stale = new List<(int, int)>();
        foreach (var key in Cutters.Keys)
            if (key.Item1 == actor)
                stale.Add(key);
        foreach (var key in stale)
            Cutters.Remove(key);
    }

    // The host ends a level and the game loads the main menu before anything leaves the room. The
    // room can still be connected at that point, so both events are handled rather than relying on
    // leaving the room as the only signal.
    private static void SessionLeavePostfix() => Safe("session leave", () => ClearCore("session leave"));

    // Once the guard has stopped the mod, or the audio thread has failed, nothing more is taken
    // off the network.
    private static bool Accepting => _installed && !MimicGuard.Disabled
        && Volatile.Read(ref _offThreadError) == null;

    private static void LinkPostfix(Speaker __instance, RemoteVoiceLink stream)
        => MimicGuard.Run("Speaker.Link", () => OnLinked(__instance, stream));

    private static void OnLinked(Speaker speaker, RemoteVoiceLink stream)
    {
        // Only a link that the speaker actually holds is taken. ContainsKey prevents subscribing
        // twice to the same link.
        if (!_installed || stream == null || speaker.RemoteVoice != stream || Streams.ContainsKey(stream))
            return;

        var info = stream.VoiceInfo;
        if (info.SamplingRate <= 0 || info.Channels <= 0)
            return;

        var rec = new RemoteStream(stream, speaker, info.UserData is int id ? id : -1, info.SamplingRate, info.Channels);
        // TryAdd is the real guard if two links race past ContainsKey.
        if (!Streams.TryAdd(stream, rec))
            return;

        // Runs on Photon's decode thread.
        stream.FloatFrameDecoded += rec.OnFrame;
        stream.RemoteVoiceRemoved += rec.OnRemoved;
    }

    private static void OnRemoteFrame(RemoteStream s, FrameOut<float> frame)
    {
        try
        {
            if (!Accepting || s.Removed || frame == null)
                return;
            if (s.DecodeThread == 0)
                s.DecodeThread = Thread.CurrentThread.ManagedThreadId;

            // Channels may be interleaved, so the mono mix is produced here rather than downstream.
            var buf = frame.Buf;
            var samples = buf != null && buf.Length > 0 ? ToMono(buf, s.Channels) : null;

            var hasAudio = samples != null && samples.Length > 0;
            if (!hasAudio && !frame.EndOfStream)
                return;

            var packet = new Packet(s, s.Rate, hasAudio ? samples : null, frame.EndOfStream);
            Enqueue(in packet);
        }
        catch (Exception e)
        {
            // Only the first error is kept. Later ones are dropped until PumpCore takes it.
            Interlocked.CompareExchange(ref _offThreadError, e, null);
        }
    }

    private static void OnRemoteRemoved(RemoteStream s)
    {
        try
        {
            // Removed is set before unsubscribing, so a frame already in flight is ignored by
            // OnRemoteFrame.
            s.Removed = true;
            s.Link.FloatFrameDecoded -= s.OnFrame;
            s.Link.RemoteVoiceRemoved -= s.OnRemoved;
            Streams.TryRemove(s.Link, out _);
            if (!Accepting)
                return;

            // Queued rather than acted on here, so the final phrase is cut on the main thread like every other packet.
            var packet = new Packet(s, s.Rate, null, end: true);
            Enqueue(in packet);
        }
        catch (Exception e)
        {
            Interlocked.CompareExchange(ref _offThreadError, e, null);
        }
    }

    private static void Enqueue(in Packet p)
    {
        // The count is incremented before the check, so concurrent producers cannot both slip past
        // the limit. With 2000 queued, the next packet raises the count to 2001, is rolled back
        // and is counted as dropped.
        if (Interlocked.Increment(ref _queued) > MaxQueued)
        {
            Interlocked.Decrement(ref _queued);
            Interlocked.Increment(ref _dropped);
            return;
        }

        Queue.Enqueue(p);
    }

    private static float[] ToMono(float[] buf, int channels)
    {
        if (channels <= 1)
        {
            var copy = new float[buf.Length];
            for (var i = 0; i < copy.Length; i++)
                copy[i] = Clean(buf[i]);
            return copy;
        }

        // A trailing partial sample group is dropped. For example, 5 samples over 2 channels give
        // 2 mono samples.
        var mono = new float[buf.Length / channels];
        for (var i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++)
                sum += buf[i * channels + c];
            mono[i] = Clean(sum / channels);
        }

        return mono;
    }

    // Decoded samples are normally within -1..1, but a decoder fault can produce values far outside
    // that. The threshold is a fraction of full scale, so such a frame would read as constant shouting
    // and every phrase would pass it.
    private static float Clean(float v) => float.IsFinite(v) ? Math.Clamp(v, -1f, 1f) : 0f;

    // Notes each live stream's format once per match; debug builds only.
    [Conditional("DEBUG")]
    private static void LogStreamFormat(RemoteStream s, float gain)
    {
        // Logs once per stream per match.
        if (s.LoggedMatch == _match)
            return;
        s.LoggedMatch = _match;
        _ = s.Link.VoiceInfo;
    }

    [Conditional("DEBUG")]
    private static void LogRoomPresence()
    {
    }

    private readonly struct Packet
    {
        public readonly RemoteStream? Remote;
        public readonly int Rate;
        public readonly float[]? Samples;
        public readonly bool End;

        public Packet(RemoteStream? remote, int rate, float[]? samples, bool end)
        {
            Remote = remote;
            Rate = rate;
            Samples = samples;
            End = end;
        }
    }

    private sealed class RemoteStream
    {
        public readonly RemoteVoiceLink Link;

        // Used only until the id resolves: a stream made before Photon has created the player's
        // object has no id to look up.
        public readonly Speaker Speaker;
        public readonly int ViewId;
        public readonly int Rate;
        public readonly int Channels;
        public readonly Action<FrameOut<float>> OnFrame;
        public readonly Action OnRemoved;
        public volatile bool Removed;

        // Stays unset until the link is joined to a player.
        public int Actor = -1;
        public int DecodeThread;      // the decode thread, set by the first frame

        // Later events may reach an object whose component changed.
        public PlayerVoiceChat? Voice;
        public bool Warned;
        public int LoggedMatch;

        public RemoteStream(RemoteVoiceLink link, Speaker speaker, int viewId, int rate, int channels)
        {
            Link = link;
            Speaker = speaker;
            ViewId = viewId;
            Rate = rate;
            Channels = channels;
            // Stored delegates, so the callbacks can be removed in OnRemoved. A fresh lambda there would not
            // match the subscription and would keep the stream referenced by Link for the rest of the session.
            OnFrame = frame => VoiceCapture.OnRemoteFrame(this, frame);
            OnRemoved = () => VoiceCapture.OnRemoteRemoved(this);
        }
    }

    // Per-stream cutting state.
    private sealed class Cut
    {
        public readonly PhraseCutter Cutter;

        // Main thread only.
        public float LastFrame;

        public Cut(PhraseCutter cutter) => Cutter = cutter;
    }

    // Only the ordinary room bookkeeping.
    private sealed class RoomEvents : IMatchmakingCallbacks, IInRoomCallbacks
    {
        public void OnJoinedRoom() => Safe("joined room", () => ModPresence.Publish());
        public void OnLeftRoom() => Safe("left room", () => ClearCore("left room"));
        public void OnPlayerLeftRoom(Player otherPlayer) =>
            Safe("player left", () => ForgetActor(otherPlayer.ActorNumber));
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnPlayerEnteredRoom(Player newPlayer) { }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
