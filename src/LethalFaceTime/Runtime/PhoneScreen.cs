using System.Collections.Generic;
using Scoops.misc;
using UnityEngine;

namespace LethalFaceTime.Runtime;

/// <summary>
/// The call's picture on the local player's own handset: a <see cref="VideoLayer"/> on the
/// first-person phone's screen canvas, laid out and coloured from the Screen settings.
/// </summary>
internal sealed class PhoneScreen
{
    private const string LayerName = "LethalFaceTime.PhoneVideo";
    private const string CanvasPath = "LocalPhoneModel/PhoneTop/PhoneCanvas";

    /// <summary>LethalPhones' own screen widgets, taken out of the picture while video plays.</summary>
    private static readonly string[] WidgetNames =
    {
        "DialingNumber", "PhoneState", "PersonalNumber", "IncomingCall", "Ring", "Silent", "Vibrate",
        "ConnectionNo", "ConnectionLow", "ConnectionMed", "ConnectionHigh",
    };

    private readonly FaceTimeConfig _config;
    private readonly VideoLayer _layer = new VideoLayer();

    /// <summary>Only the widgets this screen switched off, so restoring never shows one LethalPhones had hidden.</summary>
    private readonly List<GameObject> _hiddenWidgets = new List<GameObject>();

    private Canvas? _canvas;
    private GameObject? _handset;
    private Texture? _texture;
    private bool _drawnFirst;
    private bool _warnedVisible;

    /// <summary>The handset's objects and the layers they had before it was hidden from this mod's cameras.</summary>
    private Transform[]? _handsetTransforms;
    private int[]? _handsetLayers;

    public PhoneScreen(FaceTimeConfig config)
    {
        _config = config;
    }

    public bool IsAttached => _layer.IsAttached && _canvas != null;

    /// <summary>The handset's screen canvas, which the self-view preview shares.</summary>
    public Canvas? Canvas => _canvas;

    /// <summary>Builds the video layer on the first-person handset's screen canvas.</summary>
    public bool TryAttach(PlayerPhone phone)
    {
        GameObject? handset = phone != null ? phone.localPhoneModel : null;
        if (handset == null)
        {
            return false;
        }

        Transform? screen = handset.transform.Find(CanvasPath);
        Canvas? canvas = screen != null ? screen.GetComponent<Canvas>() : handset.GetComponentInChildren<Canvas>(true);
        if (canvas == null)
        {
            return false;
        }

        _drawnFirst = _config.DrawBehindPhoneWidgets.Value;
        if (!_layer.TryAttach(canvas, LayerName, _drawnFirst))
        {
            return false;
        }

        _canvas = canvas;
        _handset = handset;
        ApplyLayout();
        Plugin.LogVerbose("Attached the video layer to the handset's screen '" + canvas.name + "'.");
        return true;
    }

    /// <summary>Puts the handset back as it was and removes the layer.</summary>
    public void Detach()
    {
        SetWidgetsHidden(false);
        RestoreHandsetLayers();
        _layer.Detach();
        _canvas = null;
        _handset = null;
        _texture = null;
    }

    /// <summary>Re-applies the layout settings to a live layer, so a change shows on the call in progress.</summary>
    public void ApplyLayout()
    {
        if (!IsAttached)
        {
            return;
        }

        if (_drawnFirst != _config.DrawBehindPhoneWidgets.Value)
        {
            // The draw order is fixed when the layer is built, so rebuild it.
            _drawnFirst = _config.DrawBehindPhoneWidgets.Value;
            _layer.Detach();
            if (!_layer.TryAttach(_canvas!, LayerName, _drawnFirst))
            {
                _canvas = null;
                return;
            }

            _layer.SetTexture(_texture);
        }

        ApplyLayerOverride();
        _layer.SetInset(_config.ScreenInset.Value);
        _layer.FitAspect(_config.LetterboxPhoneVideo.Value);
    }

    public void SetTexture(Texture? texture)
    {
        _texture = texture;
        if (!IsAttached)
        {
            return;
        }

        _layer.SetTexture(texture);
        // The letterbox depends on the texture's aspect.
        _layer.FitAspect(_config.LetterboxPhoneVideo.Value);
    }

    /// <summary>
    /// Shows the picture, tinted and scanlined, while there is one to show on an open phone, and
    /// takes the widgets out of it meanwhile when that is enabled.
    /// </summary>
    public void UpdateAppearance(bool hasSignal, bool phoneOpen, float interference)
    {
        if (!IsAttached)
        {
            return;
        }

        bool playing = hasSignal && phoneOpen && _texture != null;
        _layer.SetTexture(playing ? _texture : null);
        SetWidgetsHidden(playing && _config.HidePhoneWidgetsDuringCall.Value);
        if (!playing)
        {
            return;
        }

        Color tint = ScreenLook.Tint(_config, interference);
        tint.a *= Mathf.Clamp01(_config.ScreenOpacity.Value);
        _layer.SetLook(tint, _config.ScreenEffectStrength.Value);
    }

    /// <summary>
    /// Hides LethalPhones' widgets that are showing, or shows again exactly those it hid. Called
    /// every frame while hidden, so a widget LethalPhones switches on mid-call is hidden too.
    /// </summary>
    public void SetWidgetsHidden(bool hidden)
    {
        if (!hidden)
        {
            foreach (GameObject widget in _hiddenWidgets)
            {
                if (widget != null)
                {
                    widget.SetActive(true);
                }
            }

            _hiddenWidgets.Clear();
            return;
        }

        if (_canvas == null)
        {
            return;
        }

        foreach (string name in WidgetNames)
        {
            Transform? widget = _canvas.transform.Find(name);
            if (widget != null && widget.gameObject.activeSelf)
            {
                widget.gameObject.SetActive(false);
                _hiddenWidgets.Add(widget.gameObject);
            }
        }
    }

    /// <summary>
    /// Moves the first-person handset, screen included, onto a layer that the player's own camera
    /// draws and this mod's cameras skip.
    /// </summary>
    public void HideHandsetFromCalls(int layer)
    {
        if (_handset == null || _handset.layer == layer)
        {
            return;
        }

        if (_handsetTransforms == null)
        {
            _handsetTransforms = _handset.GetComponentsInChildren<Transform>(true);
            _handsetLayers = new int[_handsetTransforms.Length];
            for (int i = 0; i < _handsetTransforms.Length; i++)
            {
                _handsetLayers[i] = _handsetTransforms[i].gameObject.layer;
            }
        }

        foreach (Transform part in _handset.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = layer;
        }

        ApplyLayerOverride();
        Plugin.LogVerbose("Moved the first-person handset onto layer " + layer + " (" + LayerMask.LayerToName(layer) + ").");
    }

    /// <summary>Warns once when the screen is on a layer the call's own camera draws, which can mirror it into its feed.</summary>
    public void WarnIfVisibleToBodyCam(int cullingMask)
    {
        if (_warnedVisible || _layer.Rect == null)
        {
            return;
        }

        int layer = _layer.Rect.gameObject.layer;
        if ((cullingMask & (1 << layer)) == 0)
        {
            return;
        }

        _warnedVisible = true;
        Plugin.Log.LogWarning(
            "The phone screen is on layer " + layer + " (" + LayerMask.LayerToName(layer) + "), which the call's camera also draws, " +
            "so the screen can appear inside its own picture. If it does, set Screen/LayerOverride to a layer the body cam skips.");
    }

    /// <summary>Puts the layer's images on the override layer, or on the canvas's own layer at -1.</summary>
    private void ApplyLayerOverride()
    {
        if (_canvas == null)
        {
            return;
        }

        int layer = _config.ScreenLayerOverride.Value >= 0 ? _config.ScreenLayerOverride.Value : _canvas.gameObject.layer;
        foreach (string name in new[] { LayerName + ".Backdrop", LayerName, LayerName + ".Scanlines" })
        {
            Transform? image = _canvas.transform.Find(name);
            if (image != null)
            {
                image.gameObject.layer = layer;
            }
        }
    }

    private void RestoreHandsetLayers()
    {
        if (_handsetTransforms != null && _handsetLayers != null)
        {
            for (int i = 0; i < _handsetTransforms.Length; i++)
            {
                if (_handsetTransforms[i] != null)
                {
                    _handsetTransforms[i].gameObject.layer = _handsetLayers[i];
                }
            }
        }

        _handsetTransforms = null;
        _handsetLayers = null;
    }
}
