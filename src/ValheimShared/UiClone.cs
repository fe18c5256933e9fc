using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimShared;

/// <summary>
/// Small helpers for building runtime UI from Valheim's own widgets:
/// clone a known-good widget instead of hand-assembling one, then tame it.
/// </summary>
internal static class UiClone
{
    /// <summary>
    /// Clone an interactable Valheim button with a new label and click handler. The clone's
    /// vanilla behaviours are stripped and its click event is replaced.
    /// </summary>
    internal static Button Button(Button template, Transform parent, string name, string label, UnityAction onClick)
    {
        GameObject go = Object.Instantiate(template.gameObject, parent, false);
        go.name = name;
        // DestroyImmediate in the strip removes Localize before SetLabel runs, so the new label
        // isn't overwritten by the template's translation.
        StripVanillaBehaviour(go);

        SetLabel(go, label);

        Button btn = go.GetComponent<Button>();
        // A new event also drops persistent listeners serialized on the template, which
        // RemoveAllListeners would keep.
        btn.onClick = new Button.ButtonClickedEvent();
        if (onClick != null) btn.onClick.AddListener(onClick);
        // The template may be non-interactable when it is cloned.
        btn.interactable = true;

        IgnoreLayout(go);
        return btn;
    }

    /// <summary>
    /// Clone a passive TMP text with a new string.
    /// </summary>
    internal static TMP_Text Text(TMP_Text template, Transform parent, string name, string text)
    {
        GameObject go = Object.Instantiate(template.gameObject, parent, false);
        go.name = name;
        StripVanillaBehaviour(go);

        // Drop the template's child objects; only the text itself is wanted.
        foreach (Transform child in go.transform)
            Object.Destroy(child.gameObject);

        TMP_Text tmp = go.GetComponent<TMP_Text>();
        tmp.text = text;

        IgnoreLayout(go);
        return tmp;
    }

    /// <summary>
    /// Set the label of a clone, wherever the component is: inactive children are included.
    /// A TMP text is preferred; a plain Text is used otherwise.
    /// </summary>
    internal static void SetLabel(GameObject go, string label)
    {
        var tmp = go.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null) { tmp.text = label; return; }

        var text = go.GetComponentInChildren<Text>(true);
        if (text != null) text.text = label;
    }

    /// <summary>The TMP label component of a widget clone, inactive children included.</summary>
    internal static TMP_Text LabelOf(GameObject go) => go.GetComponentInChildren<TMP_Text>(true);

    /// <summary>
    /// Place a control top-left aligned at (x, y from the panel's top edge), size w x h.
    /// </summary>
    internal static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // Anchor and pivot sit at the top-left and y grows downward, hence -y. Place(rt, 10, 40,
        // 200, 30) puts the corner 10px right of and 40px below the parent's top-left.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Stop a layout group from overriding a control that was sized explicitly.
    /// </summary>
    internal static void IgnoreLayout(GameObject go)
    {
        var le = go.GetComponent<LayoutElement>();
        // An existing LayoutElement is reused rather than duplicated.
        if (le == null) le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true;
    }

    /// <summary>
    /// Give a panel a background copied from the largest sprite Image under source
    /// (sprite, image type, material and color). Without a source or such an image it
    /// falls back to a flat brown tint.
    /// </summary>
    internal static void CopyBackground(RectTransform source, Image target)
    {
        // The target is excluded so a panel nested under source never copies its own image.
        // Candidates are ranked by rect area.
        Image src = source == null ? null
            : source.GetComponentsInChildren<Image>(true)
                .Where(i => i.sprite != null && i != target)
                .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                .FirstOrDefault();
        if (src == null)
        {
            target.color = new Color(0.12f, 0.10f, 0.08f, 0.95f);
            return;
        }
        target.sprite = src.sprite;
        target.type = src.type;
        target.material = src.material;
        target.color = src.color;
        // Copying the multiplier keeps sliced-sprite borders at the source's thickness.
        target.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
    }

    /// <summary>
    /// Make a vertically scrolling area: a RectTransform viewport (with mask) holding a content
    /// rect laid out top-down by a VerticalLayoutGroup with a ContentSizeFitter. When a
    /// scrollbar template (e.g. scrollbar in logoutselection) is given, it is cloned in
    /// and wired to the ScrollRect.
    /// </summary>
    internal static RectTransform ScrollArea(Transform parent, string name,
        float x, float y, float w, float h, Scrollbar scrollbarTemplate, out ScrollRect scroll)
    {
        var viewport = new GameObject(name, typeof(RectTransform));
        var vrt = (RectTransform)viewport.transform;
        vrt.SetParent(parent, false);
        // Leave room on the right for the 14px scrollbar and a 4px gap.
        Place(vrt, x, y, w - 14f - 4f, h);
        viewport.AddComponent<RectMask2D>();
        viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // masks need a graphic

        var content = new GameObject("Content", typeof(RectTransform));
        var crt = (RectTransform)content.transform;
        crt.SetParent(vrt, false);
        // Content stretches to the viewport width and is pinned to the top. The ContentSizeFitter
        // then grows its height downward from the y = 1 pivot.
        crt.anchorMin = new Vector2(0f, 1f);
        crt.anchorMax = new Vector2(1f, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        crt.anchoredPosition = Vector2.zero;
        crt.sizeDelta = Vector2.zero;

        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 2f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Rows keep their preferred heights instead of sharing the viewport height.
        layout.childForceExpandHeight = false;
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll = viewport.AddComponent<ScrollRect>();
        scroll.content = crt;
        scroll.viewport = vrt;
        scroll.horizontal = false;
        scroll.vertical = true;
        // No overscroll and no coasting: scrolling stops at the ends.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = 30f;

        if (scrollbarTemplate != null)
        {
            // The clone gets a fresh value-changed event and is driven by the ScrollRect;
            // it stays visible at all times.
            GameObject sb = Object.Instantiate(scrollbarTemplate.gameObject, parent, false);
            sb.name = name + "_Scrollbar";
            IgnoreLayout(sb); // explicit slot next to the viewport, kept out of layout groups
            Place((RectTransform)sb.transform, x + w - 14f, y,
                14f, h);
            var s = sb.GetComponent<Scrollbar>();
            // The event is replaced before verticalScrollbar is assigned, because the ScrollRect
            // adds its listener on assignment. Reversing the order would drop that listener.
            s.onValueChanged = new Scrollbar.ScrollEvent();
            s.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = s;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
        return crt;
    }

    private static void StripVanillaBehaviour(GameObject go)
    {
        // The template's Localize components would re-translate the clone's text.
        foreach (var loc in go.GetComponentsInChildren<Localize>(true))
            Object.DestroyImmediate(loc);

        // UIGamePad belongs to the template's gamepad navigation; the clone doesn't use it.
        foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
            Object.DestroyImmediate(pad);
    }
}
