using UnityEngine;
using UnityEngine.UI;

namespace LethalFaceTime.Runtime
{
    /// <summary>
    /// A fullscreen <see cref="RawImage"/> drawn under a canvas, with a black backdrop below it and a scanline overlay above it.
    /// </summary>
    internal sealed class VideoLayer
    {
        ScreenCorner _corner;
        float _cornerSize;
        float _cornerMargin;
        bool _cornerMode;
        
        /// <summary>
        /// -1 matches no real strength, so the first SetLook always sets the scanline colour and
        /// uvRect.
        /// </summary>
        Color _appliedTint = Color.clear;
        float _appliedEffect = -1f;

        /// <summary>Rows of the scanline texture painted over <see cref="_video"/> — see <see cref="GetScanlineTexture"/>.</summary>
        const int ScanlineRows = 4;
        static Texture2D _scanlines;
        Canvas _canvas;
        /// <summary>Painted BELOW the video while a texture is shown.</summary>
        RawImage _backdrop;
        RawImage _video;
        /// <summary>
        /// Painted ABOVE the video — see <see cref="GetScanlineTexture"/>.
        /// </summary>
        RawImage _effect;
        string _name;
        float _inset;
        bool _letterbox;

        public bool IsAttached => _video != null && _canvas != null;

        public RectTransform Rect => _video == null ? null : _video.rectTransform;

        /// <summary>Builds the layer under <paramref name="canvas"/>, reusing one a previous attempt left behind, and is a no-op when one is already attached there.</summary>
        public bool TryAttach(Canvas canvas, string name, bool drawFirst)
        {
            if (canvas == null) return false;
            if (IsAttached && _canvas == canvas && _name == name) return true;

            // Detach forgets the layout, but a corner or letterbox asked for while detached must hold once attached.
            bool letterbox = _letterbox, cornerMode = _cornerMode;
            Detach();
            _letterbox = letterbox;
            _cornerMode = cornerMode;
            try
            {
                _canvas = canvas;
                _name = name;
                _backdrop = BuildOrReuse(canvas, name + ".Backdrop");
                _video = BuildOrReuse(canvas, name);
                _effect = BuildOrReuse(canvas, name + ".Scanlines");

                // No texture yet → RawImage renders WHITE, so set the backdrop to plain black.
                _backdrop.texture = null;
                _backdrop.color = Color.black;
                _effect.texture = GetScanlineTexture();
                _effect.color = Color.clear;   // transparent until SetLook says otherwise

                Stretch(_backdrop.rectTransform);
                Stretch(_video.rectTransform);
                Stretch(_effect.rectTransform);

                // Later siblings draw on top, so the order is always backdrop, then video, then
                // scanlines. drawFirst puts all three under the canvas's other children at indices
                // 0 to 2. Otherwise they go above everything, in the same order.
                if (drawFirst)
                {
                    _backdrop.rectTransform.SetAsFirstSibling();
                    _video.rectTransform.SetSiblingIndex(1);
                    _effect.rectTransform.SetSiblingIndex(2);
                }
                else
                {
                    _backdrop.rectTransform.SetAsLastSibling();
                    _video.rectTransform.SetAsLastSibling();
                    _effect.rectTransform.SetAsLastSibling();
                }

                // All three images start hidden until a feed texture arrives.
                SetTexture(null);
                ApplyRect();
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to build the video layer '" + name + "': " + e);
                Detach();
                return false;
            }
        }

        /// <summary>Reuses a layer left on the canvas by an earlier attempt rather than stacking a second one.</summary>
        static RawImage BuildOrReuse(Canvas canvas, string name)
        {
            Transform existing = canvas.transform.Find(name);
            if (existing != null)
            {
                RawImage reused = existing.GetComponent<RawImage>();
                if (reused != null) return reused;
                Object.Destroy(existing.gameObject);
            }

            GameObject go = new GameObject(name) { layer = canvas.gameObject.layer };
            RawImage image = go.AddComponent<RawImage>();
            image.rectTransform.SetParent(canvas.transform, false);
            // Without this, the fullscreen image would take pointer events meant for UI beneath
            // it.
            image.raycastTarget = false;
            return image;
        }

        static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            Vector3 p = rect.localPosition;
            rect.localPosition = new Vector3(p.x, p.y, 0f);
        }

        /// <summary>
        /// Re-insets the video WITHOUT touching the tint, so the inset can change while a call is up.
        /// </summary>
        public void SetInset(float inset)
        {
            _inset = inset;
            if (!IsAttached) return;
            
            ApplyRect();
        }

        public void SetTexture(Texture texture)
        {
            if(!IsAttached) return;

            _video.texture = texture;
            _video.enabled = texture != null;
        
            if(_backdrop != null)
                _backdrop.enabled = texture!=null;

            if(_effect != null)
                _effect.enabled = texture != null && _appliedEffect > 0.001f;

            // Corner mode and the letterbox read the texture aspect, so a late-arriving feed can place itself after the layer is already up.
            if ((_cornerMode || _letterbox) && texture != null) ApplyRect();
        }

        /// <summary>
        /// Fits the feed to its own aspect inside the screen instead of stretching it over the whole screen.
        /// </summary>
        public void FitAspect(bool letterbox)
        {
            _letterbox = letterbox;
            if (!IsAttached) return;
            ApplyRect();
        }

        /// <summary>
        /// Shows the feed as a small viewfinder in one corner of the screen. <paramref name="size"/> and <paramref name="margin"/> are shares of the
        /// screen's smaller edge.
        /// </summary>
        public void PlaceInCorner(ScreenCorner corner, float size, float margin)
        {
            _cornerMode = true;
            _corner = corner;
            _cornerSize = Mathf.Clamp(size, 0.05f, 0.8f);
            _cornerMargin = Mathf.Clamp(margin, 0f, 0.4f);
            if (!IsAttached) return;
            ApplyRect();
        }

        /// <summary>
        /// Places the layer: in its corner in corner mode, otherwise stretched over the screen, or centred at the feed's aspect when
        /// <see cref="FitAspect"/> asked for it.
        /// </summary>
        void ApplyRect()
        {
            RectTransform parent = _video.rectTransform.parent as RectTransform;
            _video.uvRect = new Rect(0f, 0f, 1f, 1f);
            // The scanline repeat follows the rect's height, so the next SetLook works it out again.
            _appliedEffect = -1f;

            if (_cornerMode)
            {
                ApplyCornerRect(parent);
                return;
            }

            Stretch(_backdrop.rectTransform, _inset);
            
            if (!_letterbox || _video.texture == null || parent == null)
            {
                Stretch(_video.rectTransform, _inset);
                Stretch(_effect.rectTransform, _inset);
                return;
            }

            Vector2 area = parent.rect.size - new Vector2(_inset * 2f, _inset * 2f);
            // An inset that leaves almost no room falls back to a plain stretch.
            if (area.x <= 1f || area.y <= 1f) { Stretch(_video.rectTransform, _inset); Stretch(_effect.rectTransform, _inset); return; }

            float aspect = (float)_video.texture.width / Mathf.Max(_video.texture.height, 1);
            float containerAspect = area.x / area.y;
            // Example: a 1920x1080 feed (aspect 1.78) in a 1000x1000 area is wider, so it becomes
            // 1000x562.5. Max(height, 1) avoids dividing by zero.
            Vector2 size = aspect > containerAspect ? new Vector2(area.x, area.x / aspect) : new Vector2(area.y * aspect, area.y);

            Centre(_video.rectTransform, size);
            Centre(_effect.rectTransform, size);   // scanlines must stay over the FEED, not the bare screen
        }

        void ApplyCornerRect(RectTransform parent)
        {
            if (parent == null) { Stretch(_backdrop.rectTransform, _inset); Stretch(_video.rectTransform, _inset); Stretch(_effect.rectTransform, _inset); return; }

            Vector2 area = parent.rect.size - new Vector2(_inset * 2f, _inset * 2f);
            // With almost no room, the rects are left where they were.
            if (area.x <= 1f || area.y <= 1f) return;

            // Sized from the SMALLER edge, so the viewfinder takes the same share of a portrait screen as of a landscape one.
            float span = Mathf.Min(area.x, area.y);
            // Example: 1920x1080, size 0.25, margin 0.02 gives span 1080, a 270x270 box and a 21.6
            // px margin.
            Vector2 full = new Vector2(span * _cornerSize, span * _cornerSize);
            float margin = span * _cornerMargin;

            // Example: TopRight (1,1) with the numbers above and no inset gives an offset of
            // (-156.6, -156.6). That puts the box's centre 156.6 px left of and below the corner.
            Vector2 corner = CornerAnchor(_corner);

            // Anchored on the corner with a centred pivot, so the offset moves the box's centre inwards by half its size plus the margin and inset.
            Vector2 offset = new Vector2((0.5f - corner.x) * 2f * (full.x * 0.5f + margin + _inset),
                                         (0.5f - corner.y) * 2f * (full.y * 0.5f + margin + _inset));

            PinToCorner(_backdrop.rectTransform, corner, full, offset);

            // Letterbox to aspect INSIDE the corner box rather than cropping the feed into a square.
            Vector2 videoSize = full;
            if (_video.texture != null)
            {
                float aspect = (float)_video.texture.width / Mathf.Max(_video.texture.height, 1);
                // Example: an aspect of 1.78 in the 270 box gives 270x151.9. A portrait feed keeps
                // the full height instead. The backdrop still fills the whole box.
                videoSize = aspect > 1f ? new Vector2(full.x, full.x / aspect) : new Vector2(full.y * aspect, full.y);
            }

            PinToCorner(_video.rectTransform, corner, videoSize, offset);
            PinToCorner(_effect.rectTransform, corner, videoSize, offset);
        }

        static Vector2 CornerAnchor(ScreenCorner corner)
        {
            switch (corner)
            {
                case ScreenCorner.TopLeft: return new Vector2(0f, 1f);
                case ScreenCorner.TopRight: return new Vector2(1f, 1f);
                case ScreenCorner.BottomRight: return new Vector2(1f, 0f);
                // BottomLeft and any other value land here.
                default: return new Vector2(0f, 0f);
            }
        }

        static void PinToCorner(RectTransform rect, Vector2 anchor, Vector2 size, Vector2 offset)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = offset;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            Vector3 p = rect.localPosition;
            rect.localPosition = new Vector3(p.x, p.y, 0f);
        }

        static void Centre(RectTransform rect, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            Vector3 p = rect.localPosition;
            rect.localPosition = new Vector3(p.x, p.y, 0f);
        }

        /// <summary>
        /// Re-tints the video and sets the scanline strength WITHOUT touching the layout, so both can change while a call is up.
        /// </summary>
        public void SetLook(Color tint, float effectStrength)
        {
            if(!IsAttached) return;

            if(tint != _appliedTint)
            {
                _appliedTint = tint;
                _video.color = tint;
            }

            if(!Mathf.Approximately(effectStrength, _appliedEffect))
            {
                _appliedEffect = effectStrength;
                
                if(_effect!=null)
                {
                    // The texture is white, so a black tint turns the opaque row black. Example:
                    // strength 0.4 draws each such row at 40% opacity.
                    _effect.color = new Color(0f, 0f , 0f, Mathf.Clamp01(effectStrength));
                    _effect.enabled = _video.texture != null && effectStrength > 0.001f;

                    // Texture is 1 px wide and REPEAT; scale V so the texture repeats once every ScanlineRows pixels of the rect's height.
                    float repeats = Mathf.Max(_effect.rectTransform.rect.height, 1f);
                    // Example: a rect 1080 px tall gives a V range of 270, so there is one opaque
                    // row per 4 px of screen.
                    _effect.uvRect = new Rect(0f, 0f,1f, repeats / ScanlineRows);
                }
            }
        }

        /// <summary>
        /// Built in CODE: a 1-pixel-wide texture whose first row is opaque and the rest transparent, shared by every layer.
        /// </summary>
        static Texture2D GetScanlineTexture()
        {
            if (_scanlines != null) return _scanlines;
            // HideAndDontSave keeps the shared texture through scene loads and unused-asset
            // cleanup. Detach never destroys it.
            _scanlines = new Texture2D(1, ScanlineRows, TextureFormat.ARGB32, false)
            {
                name = "LethalFaceTime.Scanlines",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int y = 0; y < ScanlineRows; y++)
            {
                // Only row 0 is opaque. Bilinear filtering softens its edges into the neighbouring
                // rows.
                bool gap = y == 0;
                _scanlines.SetPixel(0, y, new Color(1f, 1f, 1f, gap ? 1f : 0f));
            }
            _scanlines.Apply(false, false);
            return _scanlines;
        }

        public void Detach()
        {
            DestroyImage(ref _effect);
            DestroyImage(ref _video);
            DestroyImage(ref _backdrop);
            _canvas = null;
            _name = null;
            // Resetting the tint and strength makes the next SetLook after a re-attach apply both
            // again.
            _appliedTint = Color.clear;
            _appliedEffect = -1f;
            _letterbox = false;
            _cornerMode = false;
        }

        static void DestroyImage(ref RawImage image)
        {
            if (image != null)
            {
                try { Object.Destroy(image.gameObject); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Error while removing a video layer: " + e.Message); }
            }
            image = null;
        }
    }
}
