/*
 * Draws a rescue panel inside the game HUD for whichever downed player matters locally: the local
 * player if they are down, otherwise the current rescue target. Each LateUpdate decides whether
 * the panel should show, builds it once under the HUD root, rescales it to the HUD, and rewrites
 * every label and meter from the chosen DownedPlayer. The panel is torn down by Release when the
 * HUD or local player disappears or the HUD instance changes, and rebuilt on the next frame it is
 * needed. Its meters copy sprites and colours from the native health and stamina bars.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GetUpUCoward
{
    /// <summary>
    /// Unity runs this component's callbacks after those of components with a lower order value,
    /// including the default of 0.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class DownedHud : MonoBehaviour
    {
        /// <summary>
        /// Fixed palette for labels; the bar colours are instead taken from the native HUD in
        /// Create.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.79f, 0.39f);
        private static readonly Color Parchment = new Color(0.91f, 0.87f, 0.75f);
        private static readonly Color Muted = new Color(0.70f, 0.65f, 0.53f);
        /// <summary>
        /// Root of everything built by Create; null means not built. The text, image and meter
        /// fields below point into it and are only refreshed when Create runs again.
        /// </summary>
        private RectTransform panel;
        /// <summary>
        /// The Hud instance the panel was built under; a different Hud.instance causes a Release
        /// and rebuild.
        /// </summary>
        private Hud owner;
        private TMP_Text title, subtitle, clock, clockLabel, action, hint, percent;
        private RawImage stateIcon, actionIcon;
        private Image bleedFill, actionFill, nativeBlood, nativeHold;
        /// <summary>
        /// Native bar colours captured at creation; the bleedout bar pulses away from bloodColor
        /// when time is short.
        /// </summary>
        private Color bloodColor, holdColor;
        private CanvasGroup group;
        /// <summary>
        /// Design size in UI units; every child position in Create is an offset from the panel's
        /// top-left corner within this 600 by 188 area.
        /// </summary>
        private const float Width = 600f, Height = 188f;

        private void LateUpdate()
        {
            var hud = Hud.instance;
            Player player = Player.m_localPlayer;
            if(hud == null || player == null)
            {
                // With no HUD or local player the panel is destroyed, not just hidden, so a new
                // HUD gets a fresh one.
                Release();
                return;
            }
            // The old panel is parented to the previous HUD's root; after Release, panel is null
            // and Create runs again below.
            if(owner != hud) Release();
            DownedPlayer self = player.GetComponent<DownedPlayer>();
            DownedPlayer target = RescueInput.Target;
            // The player's own downed state takes priority over any rescue target.
            bool own = self?.IsDown == true;
            // Hides without destroying; the panel shows only when the local player is down or has
            // a target that is down.
            if(player.IsDead() || !hud.IsVisible() || Menu.IsVisible() || !own && (target == null || !target.IsDown))
            {
                if(panel != null) panel.gameObject.SetActive(false);
                return;
            }
            if(panel == null) Create(hud);
            if(!panel.gameObject.activeSelf)
            {
                panel.gameObject.SetActive(true);
                // Restarting at zero makes each reappearance fade in.
                group.alpha = 0f;
            }
            // Rising 8 per second, alpha goes from 0 to 1 in 0.125 seconds of unscaled time, so
            // game time scaling does not affect it.
            group.alpha = Mathf.MoveTowards(group.alpha, 1f, Time.unscaledDeltaTime * 8f);
            FitToHud();
            Present(own ? self : target, own, ZNet.GetUID());
        }

        private void Create(Hud hud)
        {
            owner = hud;
            // Anchored at the horizontal centre, 15% up the HUD root, with a bottom-centre pivot
            // so the panel extends upward from that point.
            panel = Rect("GetUpUCoward.Hud", hud.m_rootObject.transform, 0, 0, Width, Height);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.15f);
            panel.pivot = new Vector2(0.5f, 0f);
            panel.anchoredPosition = Vector2.zero;
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            // Children draw in creation order, so the frame goes first and sits behind everything
            // else.
            Picture("Frame", panel, 0, 0, Width, Height, HudIcons.Frame);
            stateIcon = Picture("State icon", panel, 26, 23, 66, 57, HudIcons.Downed);
            title = Text("Title", 104, 17, 348, 43, 32, Gold, true);
            subtitle = Text("Context", 105, 57, 345, 22, 16, Parchment);
            subtitle.richText = false;
            clock = Text("Countdown", 462, 23, 107, 34, 29, Parchment);
            clock.alignment = TextAlignmentOptions.MidlineRight;
            clockLabel = Text("Countdown label", 453, 58, 116, 19, 12, Muted);
            clockLabel.alignment = TextAlignmentOptions.MidlineRight;
            clockLabel.text = "BLEEDOUT";
            // The native fills are read before Meter copies them, keeping the original colours for
            // Present to reapply each frame.
            nativeBlood = hud.m_healthBarFast.m_bar.GetComponent<Image>();
            nativeHold = hud.m_staminaBar2Fast.m_bar.GetComponent<Image>();
            bloodColor = nativeBlood.color;
            holdColor = nativeHold.color;
            bleedFill = Meter("Bleedout", 30, 89, 540, 12, hud.m_healthBarFast);
            actionIcon = Picture("Action icon", panel, 28, 113, 32, 32, HudIcons.GiveUp);
            action = Text("Action", 71, 108, 444, 27, 18, Parchment);
            percent = Text("Progress", 518, 110, 51, 24, 16, Gold);
            percent.alignment = TextAlignmentOptions.MidlineRight;
            hint = Text("Hint", 71, 136, 498, 22, 14, Muted);
            actionFill = Meter("Hold progress", 30, 161, 540, 12, hud.m_staminaBar2Fast);
            // A freshly created panel is already active, so the activation branch in LateUpdate is
            // skipped; zeroing here gives the first showing its fade-in.
            group.alpha = 0f;
            Plugin.Log.LogDebug("Created native HUD with fonts " + title.font.name + " / " + action.font.name);
        }

        private void FitToHud()
        {
            RectTransform region = (RectTransform)panel.parent;
            // Fits the width with a 32-unit margin and caps height at 32% of the parent, never
            // enlarging. A 1920x1080 parent gives min(1, 3.15, 1.84) = 1; a 400x600 parent gives
            // min(1, 0.61, 1.02) = 0.61. The 0.1 floor keeps the scale positive when the parent is
            // narrower than the margin.
            float scale = Mathf.Min(1f, (region.rect.width - 32f) / Width, region.rect.height * 0.32f / Height);
            panel.localScale = Vector3.one * Mathf.Max(0.1f, scale);
        }

        private void Present(DownedPlayer state, bool self, long peer)
        {
            bool helping = state.Rescuer != 0;
            // Busy only when viewing someone else whose rescuer is not the local peer.
            bool busy = helping && !self && state.Rescuer != peer;
            bool accepting = self && state.GiveUpProgress > 0f;
            // Give-up progress wins over revive progress; with neither, the hold meter is empty.
            float progress = accepting ? state.GiveUpProgress : helping ? state.Progress : 0f;
            title.text = self
                ? (helping ? "Help is here" : "You are downed")
                : "Help them up";
            subtitle.text = self
                ? (helping ? "A friend is helping you to your feet" : "Hold on. A friend can still reach you.")
                : state.Player.GetPlayerName();
            stateIcon.texture = helping ? HudIcons.Revive : HudIcons.Downed;
            // Rounding up keeps a final 0.2 seconds showing as 0:01; for example 75.3 becomes 76
            // and reads 1:16.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(state.Remaining));
            clock.text = (seconds / 60) + ":" + (seconds % 60).ToString("00");
            // Within the last 10 seconds the clock turns red and the bar pulses: the sine at 4
            // radians per second moves the blend between 0 and 0.5, about every 1.57 seconds.
            bool urgent = state.Remaining <= 10f;
            clock.color = urgent ? new Color(1f, 0.43f, 0.29f) : Parchment;
            bleedFill.color = urgent
                ? Color.Lerp(bloodColor, new Color(1f, 0.6f, 0.36f), 0.25f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f))
                : bloodColor;
            // Duration is floored at 1 to avoid dividing by zero; 30 remaining of 60 fills half
            // the bar.
            Fill(bleedFill, state.Remaining / Mathf.Max(1f, state.Duration));
            // Parsed as (self && !helping) || accepting.
            actionIcon.texture = self && !helping || accepting ? HudIcons.GiveUp : HudIcons.Revive;
            action.text = self
                ? (accepting
                    ? "Accepting your fate..."
                    : (helping ? "Being revived..." : "Hold " + BoundKey("Jump", "JoyJump") + " to give up"))
                : (busy ? "Another Viking is helping" : "Hold " + BoundKey("Use", "JoyUse") + " to revive");
            hint.text = self
                ? (accepting
                    ? "Release to keep fighting"
                    : (helping ? "Hold " + BoundKey("Jump", "JoyJump") + " if you choose to give up" : "Move to crawl toward safety"))
                : (busy ? "One rescuer at a time" : (helping ? "Keep holding. Stay close and face them." : "Stay close and face your fallen friend"));
            actionFill.color = holdColor;
            percent.color = Gold;
            // Capped at 99, so 0.996 reads 99%; zero progress leaves the label blank.
            percent.text = progress > 0f ? Mathf.Min(99, Mathf.FloorToInt(progress * 100f)) + "%" : "";
            Fill(actionFill, progress);
        }

        private TMP_Text Text(string name, float x, float y, float width, float height, float size, Color color, bool norse = false)
        {
            // Uses owner's hover-name text as the style source, so Create must set owner before
            // calling this.
            TextMeshProUGUI text = Rect(name, panel, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            TMP_Text style = owner.m_hoverName;
            // Title text uses the Jotunn Norse font when available, falling back to the hover
            // font; its material then comes from that font rather than the hover text.
            text.font = norse ? Jotunn.Managers.GUIManager.Instance.TMP_Norse : style.font;
            if(text.font == null) text.font = style.font;
            text.fontSharedMaterial = norse ? text.font.material : style.fontSharedMaterial;
            text.spriteAsset = style.spriteAsset;
            text.fontSize = size;
            // Auto sizing may shrink text to 85% of the requested size before the ellipsis cuts it
            // off on a single line.
            text.enableAutoSizing = true;
            text.fontSizeMin = size * 0.85f;
            text.fontSizeMax = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = true;
            text.raycastTarget = false;
            return text;
        }

        private static string BoundKey(string keyboard, string gamepad)
        {
            bool controller = ZInput.IsGamepadActive();
            // Asks for the gamepad binding while a gamepad is active, so the prompt follows the
            // current input device.
            string name = ZInput.instance.GetBoundKeyString(controller ? gamepad : keyboard, false);
            // Colour tags rely on richText being on; subtitle, which disables it, never receives
            // these.
            return "<color=#FFCA64>[" + name + "]</color>";
        }

        // Borrow Valheim's stamina/health shapes, borders and tracks.
        private Image Meter(string name, float x, float y, float width, float height, GuiBar native)
        {
            RectTransform meter = Rect(name, panel, x, y, width, height);
            // Layers are taken from the native bar's siblings by name; each is optional, and the
            // creation order shadow, border, track, fill also sets the draw order.
            Transform template = native.transform.parent;
            Image darken = template.Find("darken")?.GetComponent<Image>();
            if(darken != null) CopyAppearance(darken, Solid(Rect("Shadow", meter, -4, -4, width + 8, height + 8), darken.color));
            Image border = template.Find("border")?.GetComponent<Image>();
            Image borderImage = Solid(Rect("Border", meter, -2, -2, width + 4, height + 4), new Color(0.06f, 0.06f, 0.06f, 0.48f));
            if(border != null) CopyAppearance(border, borderImage);
            RectTransform track = Rect("Track", meter, 0, 0, width, height);
            Image trackImage = Solid(track, new Color(0f, 0f, 0f, 0.484f));
            Image background = template.Find("bkg")?.GetComponent<Image>();
            if(background != null) CopyAppearance(background, trackImage);
            RectTransform fillRect = Rect("Fill", track, 0, 0, width, height);
            // The fill spans the whole track; Fill narrows it later by moving only the right
            // anchor.
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            Image fill = Solid(fillRect, Color.white);
            // Passing the height marks this as a fill, so CopyAppearance swaps in a plain image.
            CopyAppearance(native.m_bar.GetComponent<Image>(), fill, height);
            return fill;
        }

        private static void CopyAppearance(Image source, Image destination, float height = 0f)
        {
            destination.sprite = source.sprite;
            // For fills the material is cleared and the type forced to Simple, so the visible
            // length depends only on the anchors set in Fill.
            destination.material = height > 0f ? null : source.material;
            destination.color = source.color;
            destination.type = source.type;
            destination.fillCenter = source.fillCenter;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            if(height > 0f)
            {
                destination.type = Image.Type.Simple;
                destination.fillCenter = true;
            }
        }

        private static void Fill(Image image, float value)
        {
            // With zero offsets, a value of 0.25 makes the fill cover the left quarter of its
            // track; values above 1 are clamped to a full bar.
            image.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(value), 1f);
            // Zero or negative values hide the fill entirely.
            image.gameObject.SetActive(value > 0f);
        }

        private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.gameObject.layer = parent.gameObject.layer;
            // Top-left anchor and pivot with y negated let callers give positions as distances
            // from the parent's top-left corner, y pointing down.
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static Image Solid(RectTransform rect, Color color)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static RawImage Picture(string name, Transform parent, float x, float y, float width, float height, Texture2D texture)
        {
            RawImage image = Rect(name, parent, x, y, width, height).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }

        private void Release()
        {
            if(panel != null)
            {
                // Deactivating first hides the panel at once, since Destroy only takes effect at
                // the end of the frame.
                panel.gameObject.SetActive(false);
                Destroy(panel.gameObject);
            }
            // Clearing panel and owner is what makes the next LateUpdate run Create again.
            panel = null;
            owner = null;
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }
    }
}
