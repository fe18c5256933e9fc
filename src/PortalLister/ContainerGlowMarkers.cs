/*
 * Marks where chosen items are stored by placing a pulsing orange point light over each distinct
 * location and, where a container is loaded near that spot, making its renderers glow with orange
 * emission. ShowFor always starts with Clear, so each call replaces the previous set of markers
 * instead of adding to it. The two static lists are the shared state: Clear destroys every light
 * in one list and, for every renderer in the other, puts back its original shared materials and
 * destroys the material copies the highlight made.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimShared;

namespace PortalLister;

internal static class ContainerGlowMarkers
{
    private static readonly List<GameObject> _lights = new List<GameObject>();
    private static readonly List<HighlightedRenderer> _highlighted = new List<HighlightedRenderer>();

    private struct HighlightedRenderer
    {
        public Renderer renderer;
        public Material[] originalShared;
        public Material[] instances;
    }

    internal static void ShowFor(List<ItemLocation>? locations)
    {
        Clear();
        if (locations == null) return;

        // Items in the same container share its position, so this set gives one light and one
        // highlight per container; three stacks at one position produce a single marker.
        var seen = new HashSet<Vector3>();
        foreach (var loc in locations)
        {
            if (!seen.Add(loc.pos)) continue;
            _lights.Add(CreateLight(loc.pos));
            HighlightLoadedContainerAt(loc.pos);
        }
    }

    internal static void Clear()
    {
        foreach (var go in _lights)
            if (go != null) Object.Destroy(go);
        _lights.Clear();

        foreach (var h in _highlighted)
        {
            // Putting the shared materials back before destroying the copies leaves the renderer
            // with valid materials.
            if (h.renderer != null) h.renderer.sharedMaterials = h.originalShared;
            foreach (var m in h.instances)
                if (m != null) Object.Destroy(m);
        }
        _highlighted.Clear();
    }

    private static GameObject CreateLight(Vector3 pos)
    {
        var go = new GameObject("PortalLister_ItemGlow");
        // The light sits half a unit above the stored position.
        go.transform.position = pos + Vector3.up * 0.5f;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.55f, 0.1f);
        light.range = 6f;
        light.intensity = 4f;
        light.shadows = LightShadows.None;
        go.AddComponent<GlowPulse>();
        return go;
    }

    private static void HighlightLoadedContainerAt(Vector3 pos)
    {
        // Locations come from ZDOs, so a container is often not instantiated at all. Only
        // highlight what happens to be loaded nearby.
        Container? container = null;
        // Search radius: only a container closer than 1.5 units counts, and the nearest one wins;
        // when none is that close, only the light is shown.
        float best = 1.5f;
        foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(c.transform.position, pos);
            if (d < best)
            {
                best = d;
                container = c;
            }
        }
        if (container == null) return;

        var emission = new Color(1f, 0.55f, 0.1f);
        foreach (var r in container.GetComponentsInChildren<Renderer>())
        {
            // The container's own label is a text prefab with its own glyph materials; leave it.
            if (r.GetComponent<TMPro.TMP_Text>() != null) continue;

            // Reading materials gives this renderer its own material copies, so the emission below
            // changes only this container and not others that share the materials; the shared
            // originals are kept so Clear can put them back and destroy the copies.
            var originals = r.sharedMaterials;
            var instances = r.materials;
            foreach (var m in instances)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
            }

            _highlighted.Add(new HighlightedRenderer
            {
                renderer = r,
                originalShared = originals,
                instances = instances,
            });
        }
    }
}

/// <summary>
/// Swings the intensity of the Light on its own GameObject over time, which gives the markers their
/// pulse.
/// </summary>
internal class GlowPulse : MonoBehaviour
{
    private Light _light = null!;
    private const float BaseIntensity = 4f;
    private const float PulseAmplitude = 2f;
    private const float PulseSpeed = 2.5f;

    private void Awake()
    {
        _light = GetComponent<Light>();
    }

    private void Update()
    {
        if (_light == null) return;
        // Sin stays between -1 and 1, so the intensity moves between 2 and 6 around 4, with one
        // cycle about every 2.5 seconds (2π / 2.5).
        _light.intensity = BaseIntensity + Mathf.Sin(Time.time * PulseSpeed) * PulseAmplitude;
    }
}
