/*
 * Tests the voice chain. PhraseCutter splits pushed frames into phrases raised through
 * PhraseReady, VoiceBank keeps the newest phrases per actor and picks among them, and
 * VoiceReaction reports when a candidate's talk within hearing starts, ends or is cancelled. A 100
 * Hz rate with 10-sample frames lets the sample counts be added by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evderix.Mimic.Logic;
using Xunit;

namespace evderix.Tests.Logic;

public class PhraseCutterTests
{
    // At 100 Hz the defaults give: close after 50 silent samples, cap at 600, at least 50 voiced,
    // pre-roll target 25. Frames are 10 samples.
    const int Rate = 100;
    const float Loud = 0.1f;

    static float[] Frame(float level, int length = 10) => Enumerable.Repeat(level, length).ToArray();

    /// <summary>
    /// Subscribes a list to PhraseReady so that each test can count and inspect the emitted
    /// phrases.
    /// </summary>
    static (PhraseCutter Cutter, List<Phrase> Out) Make()
    {
        var cutter = new PhraseCutter(Rate, new MimicSettings());
        var phrases = new List<Phrase>();
        cutter.PhraseReady += phrases.Add;
        return (cutter, phrases);
    }

    /// <summary>
    /// Each frame is 10 equal samples at one level, and the gain is passed along with it.
    /// </summary>
    static void Push(PhraseCutter cutter, int frames, float level, float gain = 1f)
    {
        for (var i = 0; i < frames; i++)
            cutter.Push(Frame(level), gain);
    }

    [Fact]
    public void A_phrase_takes_the_pre_roll_and_closes_after_unbroken_silence()
    {
        var (cutter, phrases) = Make();
        // Quiet frames marked 0.0001..0.0005; the pre-roll keeps the newest three (30 >= 25).
        for (var i = 1; i <= 5; i++)
            cutter.Push(Frame(i * 0.0001f), 1f);

        Push(cutter, 3, Loud);
        Push(cutter, 4, 0f);   // a 40-sample pause does not close it
        Push(cutter, 3, Loud);
        Push(cutter, 4, 0f);
        Assert.Empty(phrases);
        Push(cutter, 1, 0f);

        var phrase = Assert.Single(phrases);
        Assert.Equal(Rate, phrase.SampleRate);
        // 30 of pre-roll, 30 loud, the 40-sample pause kept inside, 30 loud, then the 50 silent
        // samples that closed the phrase.
        Assert.Equal(30 + 30 + 40 + 30 + 50, phrase.Samples.Length);
        Assert.Equal(3 * 0.0001f, phrase.Samples[0]);
    }

    [Fact]
    public void Too_little_voiced_audio_is_dropped()
    {
        var (cutter, phrases) = Make();
        // 40 voiced samples fall short of the 50 needed, so the 50 silent samples close the phrase
        // without emitting it.
        Push(cutter, 4, Loud);
        Push(cutter, 5, 0f);
        Assert.Empty(phrases);
    }

    [Fact]
    public void A_long_phrase_is_cut_at_the_cap_counting_its_pre_roll()
    {
        var (cutter, phrases) = Make();
        Push(cutter, 3, 0f);
        // 30 samples of pre-roll plus 560 loud make 590, under the cap of 600.
        Push(cutter, 56, Loud);
        Assert.Empty(phrases);
        Push(cutter, 1, Loud);
        // The next frame reaches 600 and emits at once, without waiting for silence.
        Assert.Equal(600, Assert.Single(phrases).Samples.Length);
    }

    [Fact]
    public void Gain_scales_the_level_before_the_threshold()
    {
        var (cutter, phrases) = Make();
        // At gain 1 the level 0.003 stays quiet, so these frames sit only in the pre-roll, which
        // Flush drops.
        Push(cutter, 6, 0.003f, gain: 1f);
        cutter.Flush();
        Assert.Empty(phrases);

        Push(cutter, 6, 0.003f, gain: 2f);
        cutter.Flush();
        // At gain 2 the same level counts as voiced, and the phrase holds just these 60 samples.
        Assert.Equal(60, Assert.Single(phrases).Samples.Length);
    }

    [Fact]
    public void Flush_emits_the_open_phrase_and_drops_the_pre_roll()
    {
        var (cutter, phrases) = Make();
        Push(cutter, 6, Loud);
        cutter.Flush();
        // Flush emits without any trailing silence, so the phrase holds only the 60 voiced
        // samples.
        Assert.Equal(60, Assert.Single(phrases).Samples.Length);

        Push(cutter, 3, 0f);
        cutter.Flush();
        Push(cutter, 6, Loud);
        Push(cutter, 5, 0f);
        Assert.Equal(2, phrases.Count);
        // The 3 silent frames became pre-roll and the second Flush dropped them, leaving 60 voiced
        // plus 50 closing samples.
        Assert.Equal(60 + 50, phrases[1].Samples.Length);
    }
}

public class VoiceBankTests
{
    /// <summary>
    /// At one sample per second, a phrase's length in samples equals its seconds.
    /// </summary>
    static Phrase OfSeconds(int seconds) => new Phrase { Samples = new float[seconds], SampleRate = 1 };

    [Fact]
    public void Keeps_the_newest_phrases_per_actor()
    {
        // The limit comes from the shared MimicSettings.Current, so the test adds two more phrases
        // than whatever that limit is.
        var keep = MimicSettings.Current.PhrasesPerColleague;
        var bank = new VoiceBank();
        for (var i = 1; i <= keep + 2; i++)
            bank.Add(7, OfSeconds(i));
        bank.Add(8, OfSeconds(100));

        // The first two (1 s and 2 s) were dropped.
        Assert.Equal(Enumerable.Range(3, keep).Sum(), bank.SecondsFor(7));

        var picked = new HashSet<float>();
        var rng = new Random(3);
        for (var i = 0; i < 400; i++)
            picked.Add(bank.Pick(7, rng)!.Seconds);
        // 400 seeded draws reach every kept phrase and none of the dropped ones.
        Assert.Equal(Enumerable.Range(3, keep).Select(s => (float)s).ToHashSet(), picked);

        // For an unknown actor, Pick gives null and SecondsFor gives 0.
        Assert.Null(bank.Pick(9, rng));
        Assert.Equal(0f, bank.SecondsFor(9));
    }
}

public class VoiceReactionTests
{
    /// <summary>
    /// Leaves the reaction already active, started by a candidate talking at 5 m.
    /// </summary>
    static VoiceReaction Started()
    {
        var reaction = new VoiceReaction();
        Assert.Equal(VoiceReactionChange.Started, reaction.Tick(0.1f, true, 5f, true));
        return reaction;
    }

    [Fact]
    public void Starts_once_when_a_candidate_talks_within_hearing()
    {
        var reaction = new VoiceReaction();
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, false, 5f, true));
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, true, 5f, false));
        // 15.5 m is out of hearing, while the 15 m below is still heard.
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, true, 15.5f, true));
        Assert.False(reaction.Active);

        Assert.Equal(VoiceReactionChange.Started, reaction.Tick(0.1f, true, 15f, true));
        Assert.True(reaction.Active);
        // While the reaction is active, more talking reports None rather than another Started.
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, true, 15f, true));
    }

    [Fact]
    public void Ends_after_half_a_second_of_unbroken_silence()
    {
        var reaction = Started();
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.25f, false, 5f, true));
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, true, 5f, true));
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.25f, false, 5f, true));
        // 0.25 s of silence, then talking resets it, then 0.25 + 0.25 = 0.5 s of unbroken silence
        // ends the reaction.
        Assert.Equal(VoiceReactionChange.Ended, reaction.Tick(0.25f, false, 5f, true));
        Assert.False(reaction.Active);
        Assert.Equal(VoiceReactionChange.Started, reaction.Tick(0.1f, true, 5f, true));
        // The silence of the last reaction does not carry into the new one.
        Assert.Equal(VoiceReactionChange.None, reaction.Tick(0.1f, false, 5f, true));
    }

    [Fact]
    public void Cancelled_when_the_victim_stops_being_a_candidate_or_goes_out_of_hearing()
    {
        var notCandidate = Started();
        Assert.Equal(VoiceReactionChange.Cancelled, notCandidate.Tick(0.1f, true, 5f, false));
        Assert.False(notCandidate.Active);
        // After a cancel, the reaction stays idle while the victim is not a candidate.
        Assert.Equal(VoiceReactionChange.None, notCandidate.Tick(0.1f, true, 5f, false));

        var far = Started();
        // 16 m lies beyond the 15 m hearing range.
        Assert.Equal(VoiceReactionChange.Cancelled, far.Tick(0.1f, true, 16f, true));
        Assert.False(far.Active);
    }
}
