/*
 * Mirrors the rects of the host's IMGUI panels onto invisible, raycast-catching Unity UI images,
 * so clicks on a panel do not reach game UI beneath it. Callers Add rects during the frame. Apply
 * then copies them into the set that Contains checks and sizes one pooled slot per rect, hiding
 * spare slots. If building or updating the canvas throws, the blocker turns itself off for good,
 * while Contains keeps using the applied rects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRHost;

/// <summary>
/// Bloqueio de clique para os paineis do host, feito com imagens transparentes em Canvas.
/// Coordenadas do Canvas com SortingOrder alto e pivot no canto de cima-esquerda, igual a
/// coordenada Y-de-cima da GUI do IMGUI.
/// </summary>
internal static class UiBlocker
{
    private static readonly List<RectTransform> _slots = new();
    private static readonly List<Rect> _want = new();
    private static readonly List<Rect> _applied = new();
    private static GameObject? _root;
    private static bool _disabled;

    /// <summary>Vale para o quadro presente, ate o proximo Apply.</summary>
    internal static void Add(Rect r) => _want.Add(r);

    internal static void Clear() => _want.Clear();

    /// <summary>
    /// Se o ponto cai num dos rects aplicados no ultimo Apply.
    /// </summary>
    internal static bool Contains(Vector2 p)
    {
        for (int i = 0; i < _applied.Count; i++)
            if (_applied[i].Contains(p))
                return true;
        return false;
    }

    internal static void Apply()
    {
        _applied.Clear();
        _applied.AddRange(_want);

        if (_disabled) return;
        try
        {
            // This is also true after the root object was destroyed, and Create then drops the old
            // slots.
            if (_root == null)
                Create();

            // Slots are created on demand and never destroyed; extra slots are only deactivated.
            while (_slots.Count < _want.Count)
                _slots.Add(NewSlot(_slots.Count));

            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (i < _want.Count)
                {
                    var r = _want[i];
                    // Anchor and pivot sit top-left and UI y grows upward, so the IMGUI y is
                    // negated: (100, 50, 300, 200) becomes position (100, -50) with size 300 x
                    // 200.
                    slot.anchoredPosition = new Vector2(r.x, -r.y);
                    slot.sizeDelta = new Vector2(r.width, r.height);
                    if (!slot.gameObject.activeSelf) slot.gameObject.SetActive(true);
                }
                else if (slot.gameObject.activeSelf)
                {
                    slot.gameObject.SetActive(false);
                }
            }
        }
        catch (System.Exception ex)
        {
            HostPlugin.Log.LogWarning("VRHost: bloqueio de clique indisponivel: " + ex.Message);
            _root = null;
            _disabled = true;
        }
    }

    private static void Create()
    {
        _root = new GameObject("VRHostBlocker") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        // Overlay: por cima de tudo, sem nada no mundo 3D.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32000;
        // The raycaster is what lets the transparent images catch pointer events.
        _root.AddComponent<GraphicRaycaster>();
        _slots.Clear();
    }

    private static RectTransform NewSlot(int i)
    {
        var o = new GameObject("Slot" + i);
        o.transform.SetParent(_root!.transform, false);
        var img = o.AddComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0f); // invisivel, so bloqueia
        img.raycastTarget = true;

        var rt = o.GetComponent<RectTransform>();
        Vector2 corner = new Vector2(0f, 1f); // canto de cima-esquerda
        rt.pivot = corner;
        rt.anchorMin = rt.anchorMax = corner;
        o.SetActive(false);
        return rt;
    }
}
