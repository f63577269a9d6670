using System.Collections.Generic;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Game;

/// <summary>
/// CyleMex's <see cref="ISoundPlayer"/>: plays sound effects on a fixed pool of voices
/// and streams the music playlist.
///
/// Sound ids reach this as strings and are resolved against the content's catalogue.
/// </summary>
public sealed class AudioService : MonoBehaviour, ISoundPlayer
{
    private const int VoiceCount = 24;

    /// <summary>Pitch randomisation around 1, in octaves.</summary>
    private const float PitchJitter = 0.05f;

    /// <summary>Window inside which the same (sound, pitch) pair is folded into one voice
    /// rather than stacked.</summary>
    private const float RepeatSeconds = 0.03f;

    public float SfxVolume = 1;
    public float MusicVolume = 0.35f;

    private readonly List<AudioSource> voices = new List<AudioSource>();
    private AudioSource music;
    private AssetService assets;
    private ContentDatabase content;
    private readonly HashSet<string> unknown = new HashSet<string>();

    private readonly Dictionary<(SoundJson Sound, float Pitch), Started> started =
        new Dictionary<(SoundJson, float), Started>();

    /// <summary>Swaps the catalogue sounds are looked up in, forgetting recent plays.</summary>
    public ContentDatabase Content { set { content = value; started.Clear(); } }

    public void Init(AssetService assets, ContentDatabase content)
    {
        this.assets = assets;
        this.content = content;
        for (int i = 0; i < VoiceCount; i++)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            voices.Add(source);
        }

        music = gameObject.AddComponent<AudioSource>();
        music.playOnAwake = false;
        music.loop = false; // playlists advance one track at a time
    }

    public void Play(string soundId, float pitchDelta = 0, float volumeScale = 1)
    {
        if (string.IsNullOrEmpty(soundId) || !content.Sounds.TryGetValue(soundId, out SoundJson sound))
        {
            if (!string.IsNullOrEmpty(soundId) && unknown.Add(soundId))
                Debug.LogWarning("[Audio] Unknown sound id '" + soundId + "'");
            return;
        }

        AudioClip clip = assets.Sound(sound.file);
        if (clip == null) return;

        // The random base volume is scaled by the sound's and caller's volume, clamped to 0..1,
        // and only then multiplied by the SFX setting.
        float volume = Mathf.Clamp01(Random.Range(content.SoundBaseVolumeMin, content.SoundBaseVolumeMax) * sound.volume * volumeScale) * SfxVolume;
        float now = Time.unscaledTime;

        var key = (sound, pitchDelta);
        // A replay of the same sound at the same pitch within 30 ms, while the earlier voice still
        // plays that clip, only raises its volume instead of taking a second voice.
        if (started.TryGetValue(key, out Started previous) && now - previous.At < RepeatSeconds
            && previous.Voice.isPlaying && previous.Voice.clip == clip)
        {
            if (volume > previous.Voice.volume) previous.Voice.volume = volume;
            return;
        }

        AudioSource voice = FreeVoice();
        voice.volume = volume;
        // Pitch is in octaves clamped to ±1, so the rate stays between 0.5 and 2; an offset of
        // 0.05 plays about 3.5% faster.
        voice.pitch = Mathf.Pow(2f, Mathf.Clamp(sound.pitch + pitchDelta + Random.Range(-PitchJitter, PitchJitter), -1f, 1f));
        voice.clip = clip;
        voice.Play();
        started[key] = new Started { At = now, Voice = voice };
    }

    /// <summary>The voice nobody is using, else the one that has been playing longest.</summary>
    private AudioSource FreeVoice()
    {
        AudioSource oldest = voices[0];
        foreach (AudioSource voice in voices)
        {
            if (!voice.isPlaying) return voice;
            // Longest playing means furthest into its clip, so a new sound cuts off the one
            // closest to ending or looping.
            if (voice.time > oldest.time) oldest = voice;
        }

        return oldest;
    }

    private struct Started { public float At; public AudioSource Voice; }

    // --- music -----------------------------------------------------------------

    private string[] playlist;
    private int track;
    private bool loadingTrack;

    /// <summary>Starts a playlist; a random song from it plays first.</summary>
    public void SetPlaylist(string[] songs)
    {
        playlist = songs != null && songs.Length > 0 ? songs : null;
        music.Stop();
        // Starts one before the chosen song, because Update advances by one before it loads.
        if (playlist != null) track = Random.Range(0, playlist.Length) - 1;
    }

    public void StopMusic()
    {
        playlist = null;
        music.Stop();
    }

    private void Update()
    {
        if (music == null) return;
        music.volume = MusicVolume;
        // Waiting on loadingTrack keeps Update from starting a second load while one is still in
        // flight.
        if (playlist == null || music.isPlaying || loadingTrack) return;

        track = (track + 1) % playlist.Length;
        loadingTrack = true;
        StartCoroutine(assets.LoadSong(playlist[track], clip =>
        {
            loadingTrack = false;
            if (playlist == null) return; // game type left while the song was loading
            // After as many failed loads in a row as the playlist has songs, music gives up rather
            // than retrying forever.
            if (clip == null) { if (++failures >= playlist.Length) playlist = null; return; }
            failures = 0;
            music.clip = clip;
            music.Play();
            // Loads the following song ahead of time and throws the result away, so the next
            // switch is quicker.
            if (playlist.Length > 1) StartCoroutine(assets.LoadSong(playlist[(track + 1) % playlist.Length], _ => { }));
        }));
    }

    private int failures;
}
