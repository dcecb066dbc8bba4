using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Scoops.service;
using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// Keeps Mirage mimic voices heard from where the mimic stands, instead of through the phone line,
/// while the listener is close to it.
///
/// <para>
/// When the listener (the local player's head, or the head of the player they spectate while dead)
/// is within <see cref="FaceTimeConfig.MimicVoiceProximityDistance"/> of a mimic voice, the
/// storage's record, play and listener positions are cleared for that pass.
/// </para>
/// </summary>
internal static class MimicVoiceProximity
{
    /// <summary>
    /// Extra distance before a suppressed source is released, so a source hovering at the
    /// configured radius cannot flicker between the two states.
    /// </summary>
    private const float Hysteresis = 2f;

    /// <summary>Bound on the cache of audio sources already checked.</summary>
    private const int MaxCachedSources = 512;

    /// <summary>
    /// Entries for destroyed sources remain until the size bound or Forget clears them.
    /// </summary>
    private static readonly Dictionary<AudioSource, bool> IsMimic = new();
    /// <summary>
    /// A source stays here until the listener is more than radius + Hysteresis away, or until
    /// Forget.
    /// </summary>
    private static readonly HashSet<AudioSource> Suppressed = new();

    private static Type? _audioStreamType;
    private static AccessTools.FieldRef<object, AudioSource>? _audioStreamSourceField;
    private static Func<object, AudioSource?>? _audioStreamSourceGetter;
    private static bool _resolved;
    private static bool _loggedMirage;
    private static bool _loggedFirstSuppression;

    /// <summary>
    /// Called for an AudioSourceStorage pass; clears its positions while a mimic voice is near the
    /// listener.
    /// </summary>
    public static void Consider(AudioSourceStorage storage)
    {
        if (storage == null || storage.recordPos == null)
        {
            return;
        }

        var config = Plugin.Settings;
        if (config == null || !config.MimicVoiceKeepsProximity.Value)
        {
            return;
        }

        var source = storage.audioSource;
        if (source == null || !IsMimicVoice(source))
        {
            return;
        }

        var listener = ListenerPosition();
        if (listener == null)
        {
            return;
        }

        var distance = ((Vector3)listener - source.transform.position).magnitude;
        var radius = config.MimicVoiceProximityDistance.Value;

        // Example: with a radius of 10, suppression starts at 10 m or closer and holds until the
        // distance passes 12 m.
        if (Suppressed.Contains(source))
        {
            // Release with hysteresis.
            if (distance > radius + Hysteresis)
            {
                Suppressed.Remove(source);
                return;
            }
        }
        else
        {
            if (distance > radius)
            {
                return;
            }

            Suppressed.Add(source);
        }

        // This runs on every pass while the source is suppressed, not just the first.
        storage.recordPos = null;
        storage.playPos = null;
        storage.listenerPos = null;

        if (_loggedFirstSuppression)
        {
            return;
        }

        _loggedFirstSuppression = true;
        Plugin.Log.LogInfo(
            $"A Mirage mimic voice was close enough ({distance:0.0}m) to be heard where it is standing, so it " +
            $"was left out of the phone line. Set MimicVoiceKeepsProximity=false to restore LethalPhones' own " +
            $"behaviour.");
    }

    /// <summary>Drops cached state.</summary>
    public static void Forget()
    {
        IsMimic.Clear();
        Suppressed.Clear();
    }

    /// <summary>Whether the source is a Mirage mimic voice, cached per source.</summary>
    private static bool IsMimicVoice(AudioSource source)
    {
        if (IsMimic.TryGetValue(source, out var cached))
        {
            return cached;
        }

        var mimic = Resolve(source);

        // When full, the whole cache is dropped rather than one entry, and sources are resolved
        // again on their next pass.
        if (IsMimic.Count >= MaxCachedSources)
        {
            IsMimic.Clear();
        }

        IsMimic[source] = mimic;
        return mimic;
    }

    private static bool Resolve(AudioSource source)
    {
        // Without Mirage, every source is cached as not a mimic.
        if (!EnsureMirageResolved())
        {
            return false;
        }

        try
        {
            // Either the AudioStream behaviour sits on the source's own object, or a parent's
            // AudioStream names this very source.
            if (source.GetComponent(_audioStreamType) != null)
            {
                return true;
            }

            var stream = source.GetComponentInParent(_audioStreamType);
            if (stream == null)
            {
                return false;
            }

            var clipSource = ReadStreamSource(stream);
            // A parent's stream that plays a different source does not make this source a mimic.
            return clipSource != null && clipSource == source;
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Could not tell whether an audio source is a mimic voice: {e.Message}");
            return false;
        }
    }

    private static AudioSource? ReadStreamSource(object stream)
    {
        // The field is preferred and the property getter is the fallback. If neither resolved,
        // only a stream on the source's own object counts.
        if (_audioStreamSourceField != null)
        {
            return _audioStreamSourceField(stream);
        }

        return _audioStreamSourceGetter?.Invoke(stream);
    }

    /// <summary>Resolves Mirage's AudioStream once, by full name or else by its short name in a Mirage assembly.</summary>
    private static bool EnsureMirageResolved()
    {
        if (_resolved)
        {
            return _audioStreamType != null;
        }

        // Set before the lookup, so a missing Mirage is searched for only once.
        _resolved = true;

        _audioStreamType = AccessTools.TypeByName("Mirage.Unity.AudioStream")
                           ?? FindTypeByShortName("AudioStream");

        if (_audioStreamType == null)
        {
            return false;
        }

        try
        {
            var field = AccessTools.Field(_audioStreamType, "AudioSource");
            // FieldRefAccess with AudioSource needs the field to be exactly that type.
            if (field != null && field.FieldType == typeof(AudioSource))
            {
                _audioStreamSourceField = AccessTools.FieldRefAccess<object, AudioSource>(field);
            }

            if (_audioStreamSourceField == null)
            {
                var getter = AccessTools.PropertyGetter(_audioStreamType, "AudioSource");
                if (getter != null && getter.ReturnType == typeof(AudioSource))
                {
                    _audioStreamSourceGetter = instance => (AudioSource?)getter.Invoke(instance, null);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.LogVerbose(
                $"Could not read Mirage's AudioStream.AudioSource ({e.Message}); falling back to matching " +
                $"the audio source's own object.");
        }

        if (!_loggedMirage)
        {
            _loggedMirage = true;
            Plugin.Log.LogInfo(
                "Mirage found; mimic voices will keep playing from the creature while you are near it, instead " +
                "of only through the phone.");
        }

        return true;
    }

    private static Type? FindTypeByShortName(string name)
    {
        try
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only assemblies whose full name starts with "Mirage" are scanned, and the first
                // Component named AudioStream wins.
                if (assembly.FullName == null || !assembly.FullName.StartsWith("Mirage"))
                {
                    continue;
                }

                // If GetTypes throws, the catch ends the entire scan and null is returned.
                foreach (var type in assembly.GetTypes())
                {
                    if (type.Name == name && typeof(Component).IsAssignableFrom(type))
                    {
                        return type;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.LogVerbose($"Could not scan for Mirage's {name}: {e.Message}");
        }

        return null;
    }

    /// <summary>The local player's head, or the head of the player they are spectating while dead.</summary>
    private static Vector3? ListenerPosition()
    {
        var round = StartOfRound.Instance;
        var localPlayer = round != null ? round.localPlayerController : null;
        if (localPlayer == null)
        {
            return null;
        }

        // The spectated player is used only while dead, and only if that player has a head.
        if (localPlayer.isPlayerDead && localPlayer.spectatedPlayerScript != null
                                     && localPlayer.spectatedPlayerScript.playerGlobalHead != null)
        {
            return localPlayer.spectatedPlayerScript.playerGlobalHead.position;
        }

        // Falls back to the body's position when there is no head transform.
        return localPlayer.playerGlobalHead != null
            ? localPlayer.playerGlobalHead.position
            : localPlayer.transform.position;
    }
}
