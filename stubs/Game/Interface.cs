// Stand-in for the game's (Valheim's) input, HUD and menu: ZInput over the buttons that the host holds,
// a small key binding table, the Hud with its health and stamina bars and hover text, and Menu.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ZInput
{
    private static readonly HashSet<string> s_held = new();
    private static readonly Dictionary<string, string> s_bindings = new()
    {
        ["Use"] = "E", ["Jump"] = "Space", ["JoyUse"] = "A", ["JoyJump"] = "Y",
        ["Attack"] = "Mouse 1", ["SecondaryAttack"] = "Mouse 3", ["Block"] = "Mouse 2",
        ["JoyAttack"] = "RB", ["JoySecondaryAttack"] = "RT", ["JoyBlock"] = "LB"
    };
    public static ZInput instance { get; } = new();
    /// <summary>Whether a gamepad is the active device; the host sets it.</summary>
    public static bool s_gamepadActive;

    public static bool GetButton(string name) => s_held.Contains(name);

    /// <summary>For the host: holds a button down or releases it.</summary>
    public static void SetButton(string name, bool down)
    {
        if (down) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool IsGamepadActive() => s_gamepadActive;

    public string GetBoundKeyString(string name, bool emptyNoKeyString = false) =>
        s_bindings.TryGetValue(name, out string key) ? key : emptyNoKeyString ? "" : "None";
}

public static class Menu
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
    /// <summary>For the host: opens or closes the menu.</summary>
    public static void SetVisible(bool visible) => s_visible = visible;
}

public sealed class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public GuiBar m_healthBarFast;
    public GuiBar m_staminaBar2Fast;
    public TMP_Text m_hoverName;
    private bool m_userHidden;

    /// <summary>Builds a screen-sized root with the health and stamina bars and the hover text.</summary>
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("root", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        ((RectTransform)m_rootObject.transform).sizeDelta = new Vector2(1920f, 1080f);
        m_healthBarFast = Bar("HealthBar", new Color(0.8f, 0.1f, 0.1f));
        m_staminaBar2Fast = Bar("StaminaBar", new Color(1f, 0.8f, 0.3f));
        m_hoverName = Child("HoverName", m_rootObject.transform).AddComponent<TextMeshProUGUI>();
        m_hoverName.font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold", material = new Material() };
        m_hoverName.fontSharedMaterial = m_hoverName.font.material;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows the hover text of the local player's hovered object.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        Hoverable hovered = player == null || player.m_hovering == null ? null : player.m_hovering.GetComponentInParent<Hoverable>();
        m_hoverName.text = hovered?.GetHoverText() ?? "";
    }

    public bool IsVisible() => !m_userHidden;
    /// <summary>For the host: hides or shows the HUD.</summary>
    public void SetVisible(bool visible) => m_userHidden = !visible;
    public static bool InRadial() => false;

    private GuiBar Bar(string name, Color color)
    {
        Transform holder = Child(name, m_rootObject.transform).transform;
        foreach (string piece in new[] { "darken", "border", "bkg" })
            Child(piece, holder).AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        GuiBar bar = Child("fast", holder).AddComponent<GuiBar>();
        bar.m_bar = (RectTransform)Child("bar", bar.transform).transform;
        bar.m_bar.gameObject.AddComponent<Image>().color = color;
        return bar;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child;
    }
}
