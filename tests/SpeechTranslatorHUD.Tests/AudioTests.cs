/*
 * Tests the audio path from raw PCM through the capture segmenter, the choice of voice detector,
 * long-audio chunking, transcript merging, the WAV codec and push-to-talk. The segmenter tests
 * push whole frames of seeded noise or zeroed silence through ProcessPcm and compare the
 * utterances and speech-activity flags it raises against sizes built from the AudioFormat byte
 * constants.
 */
using System.Buffers.Binary;
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD.Tests;

public class AudioTests
{
    /// <summary>
    /// Fills the given number of capture frames with random 16-bit little-endian samples from
    /// -10000 to 9999; the fixed seed gives every run the same audio, and the tests show it counts
    /// as speech at the 0.0015 RMS threshold.
    /// </summary>
    private static byte[] Noise(int frames, int seed = 1)
    {
        var random = new Random(seed);
        var pcm = new byte[frames * LoopbackCaptureService.FrameBytes];
        for (int i = 0; i < pcm.Length; i += 2) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i), (short)random.Next(-10000, 10000));
        return pcm;
    }

    /// <summary>
    /// Wires a segmenter with an RMS detector at 0.0015 and default settings, keeping each
    /// utterance as bare PCM with its header stripped by ExtractPcm, and each speech on/off change
    /// in the order raised.
    /// </summary>
    private static (LoopbackCaptureService Capture, List<byte[]> Pcm, List<bool> Activity) Segmenter()
    {
        var capture = new LoopbackCaptureService(new RmsVadDetector(0.0015), new AppConfig());
        var pcm = new List<byte[]>();
        var activity = new List<bool>();
        capture.OnUtterance += wav => pcm.Add(WavCodec.ExtractPcm(wav));
        capture.OnSpeechActivityChanged += activity.Add;
        return (capture, pcm, activity);
    }

    [Fact]
    public void Segmenter_flushes_pre_roll_speech_and_the_closing_silence_as_one_utterance()
    {
        var (capture, pcm, activity) = Segmenter();
        byte[] speech = Noise(32);

        // The leading silence gives the segmenter audio to take its 200 ms pre-roll from before
        // speech begins.
        capture.ProcessPcm(new byte[16 * LoopbackCaptureService.FrameBytes]);
        capture.ProcessPcm(speech);
        // Of these 20 silent frames only the first 6 end up in the utterance, and the rest raise
        // nothing.
        capture.ProcessPcm(new byte[20 * LoopbackCaptureService.FrameBytes]);

        // 200 ms pre-roll + speech + the 6 silent frames that reach 180 ms.
        byte[] utterance = Assert.Single(pcm);
        Assert.Equal(AudioFormat.PreRollBytes200ms + speech.Length + 6 * LoopbackCaptureService.FrameBytes, utterance.Length);
        // The speech bytes follow the pre-roll unchanged, so nothing between frames is dropped or
        // altered.
        Assert.Equal(speech, utterance[AudioFormat.PreRollBytes200ms..(AudioFormat.PreRollBytes200ms + speech.Length)]);
        Assert.Equal([true, false], activity);
    }

    [Fact]
    public void Segmenter_cuts_continuous_speech_at_max_buffer_and_repeats_the_overlap()
    {
        var (capture, pcm, activity) = Segmenter();

        // 63 noise frames with no pause run past the 1.6 s default buffer limit and force a cut in
        // the middle of speech.
        capture.ProcessPcm(Noise(63));
        capture.ProcessPcm(new byte[10 * LoopbackCaptureService.FrameBytes]);

        Assert.Equal(2, pcm.Count);
        // The forced cut lands at exactly 1.6 s of 16 kHz PCM; the int cast drops any fraction of
        // a byte.
        Assert.Equal((int)(1.6 * AudioFormat.Pcm16kByteRate), pcm[0].Length);
        // The second utterance opens with the last 200 ms of the first.
        Assert.Equal(pcm[0][^AudioFormat.OverlapBytes200ms..], pcm[1][..AudioFormat.OverlapBytes200ms]);
        // The forced cut toggles no activity, so the run still reports one start and one end of
        // speech.
        Assert.Equal([true, false], activity);
    }

    [Fact]
    public void Segmenter_raises_nothing_for_less_than_a_frame()
    {
        var (capture, pcm, activity) = Segmenter();

        // The 1000-byte slice is less than one frame (taking it needs a frame of at least 1000
        // bytes), so no frame is judged and nothing is raised.
        capture.ProcessPcm(Noise(1)[..1000]);

        Assert.Empty(pcm);
        Assert.Empty(activity);
    }

    [Fact]
    public void Vad_factory_picks_rms_falls_back_without_a_model_and_runs_silero_on_speech()
    {
        // Asking for rms by name; then auto with a model lookup returning null, and silero with a
        // path to a missing file, both fall back to RMS instead of failing.
        Assert.IsType<RmsVadDetector>(VadDetectorFactory.Create("rms", 0.5, 0.0015));
        Assert.IsType<RmsVadDetector>(VadDetectorFactory.Create("auto", 0.5, 0.0015, () => null));
        Assert.IsType<RmsVadDetector>(VadDetectorFactory.Create("silero", 0.5, 0.0015, () => "missing.onnx"));

        using IVadDetector silero = VadDetectorFactory.Create("auto", 0.5, 0.0015);
        Assert.IsType<SileroVadDetector>(silero);
        Assert.False(silero.IsSpeech(new byte[AudioFormat.Pcm16kByteRate], 0));
        // Reset sits between the clips so the verdict on recorded speech starts from a fresh
        // detector.
        silero.Reset();
        Assert.True(silero.IsSpeech(WavCodec.ExtractPcm(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "speech.wav"))), 0));
    }

    [Fact]
    public void Chunker_cuts_at_silence_without_overlap_and_hard_cuts_with_overlap()
    {
        var chunker = new AdaptiveAudioChunker();
        // 40 s of constant nonzero bytes is audio with no silence anywhere.
        byte[] loud = Enumerable.Repeat((byte)0x20, 40 * chunker.ByteRate).ToArray();
        byte[] withPause = (byte[])loud.Clone();
        // One second of zeros starting at 28.5 s puts a pause just before the 30 s limit.
        Array.Clear(withPause, (int)(28.5 * chunker.ByteRate), chunker.ByteRate);

        var hard = chunker.Split(loud);
        var soft = chunker.Split(withPause);

        Assert.Equal((0, 30 * chunker.ByteRate, false), (hard[0].OffsetBytes, hard[0].LengthBytes, hard[0].CutAtSilence));
        // The second hard-cut chunk starts 0.2 s before the first one ended, at 29.8 s.
        Assert.Equal((int)(29.8 * chunker.ByteRate), hard[1].OffsetBytes);
        Assert.Equal((0, (int)(28.5 * chunker.ByteRate), true), (soft[0].OffsetBytes, soft[0].LengthBytes, soft[0].CutAtSilence));
        // A chunk cut at silence ends at 28.5 s and the next starts at that same byte, so nothing
        // is repeated.
        Assert.Equal(soft[0].LengthBytes, soft[1].OffsetBytes);
    }

    [Fact]
    public void Merger_drops_words_repeated_at_a_join()
    {
        // The empty middle piece is skipped, and "my friend" at the join matches regardless of
        // case and is kept once, in the first piece's casing.
        Assert.Equal("hello there my friend how are you", TranscriptMerger.Merge(["hello there my friend", "", "My Friend how are you"]));
    }

    [Fact]
    public void Wav_codec_round_trips_and_skips_a_list_chunk()
    {
        byte[] pcm = Noise(1)[..100];
        byte[] wav = WavCodec.BuildWavFile(pcm);
        Assert.Equal(pcm, WavCodec.ExtractPcm(wav));

        // A LIST chunk: id, size 3 little-endian, three payload bytes and one pad byte, since RIFF
        // pads odd-sized chunks to an even length.
        byte[] list = [.. "LIST"u8, 3, 0, 0, 0, 1, 2, 3, 0];
        // Byte 36 is where the data chunk starts in a canonical 44-byte WAV header, so ExtractPcm
        // has to skip an unknown chunk to find the samples.
        byte[] withList = [.. wav[..36], .. list, .. wav[36..]];
        Assert.Equal(pcm, WavCodec.ExtractPcm(withList));
    }

    [Fact]
    public void Push_to_talk_drops_a_take_shorter_than_400_ms()
    {
        using var mic = new PushToTalkMicrophoneService();
        string? status = null;
        bool recorded = false;
        mic.OnStatusChanged += message => status = message;
        mic.OnAudioRecorded += (_, _) => recorded = true;

        // Stopping right after starting gives a take far below 400 ms: no audio is raised, the
        // state returns to Idle and the status carries the quoted phrase.
        Assert.True(mic.StartTalk());
        mic.StopTalk();

        Assert.False(recorded);
        Assert.Equal(PushToTalkState.Idle, mic.CurrentState);
        Assert.Contains("terlalu singkat", status);
    }
}
