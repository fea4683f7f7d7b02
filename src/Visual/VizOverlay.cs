/*
 * Builds a heads-up overlay parented to the camera, made of TextMeshPro labels and flat-coloured
 * quads and icon meshes, then refreshes it from a VizInfo snapshot on each Update call. Build must
 * run first: it fills the static fields that Update writes to, and Update returns at once while
 * they are null. Reset destroys the icon meshes and clears every field, so the next Build makes a
 * new set. Layout uses units where ±H spans the visible height at Depth, and speeds and distances
 * follow the game's metric or imperial setting.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace Yesla.Visual;

/// <summary>The in-windscreen display: speedometer, speed limit and guidance.</summary>
internal static class VizOverlay
{
    internal const float ShownSpeed = 1.4f; // on screen only: 50 km/h shows as 70
    const float Depth = 1f;
    const float W = 0.597f, H = 0.466f; // view rectangle at Depth, with margins
    /// <summary>
    /// Also the rounding step in Distance, so short distances show in tens of metres or feet.
    /// </summary>
    const float Now = 10f; // the distance reads "Now" below this

    static TextMeshPro _speed;
    static TextMeshPro _unit;
    static TextMeshPro _limit;
    static TextMeshPro _limitTitle;
    static TextMeshPro _state;
    static TextMeshPro _nextDistance;
    static TextMeshPro _nextWhat;
    static TextMeshPro _destName;
    static TextMeshPro _destDetail;
    static GameObject _nextCard;
    static GameObject _destCard;
    /// <summary>
    /// One renderer shared by the three icon meshes; Update swaps its mesh rather than keeping
    /// three objects.
    /// </summary>
    static MeshFilter _arrow;
    static Mesh _left;
    static Mesh _right;
    static Mesh _pin;
    static TMP_FontAsset _font;

    static readonly Color Blue = new Color(0.173f, 0.529f, 0.98f);
    static readonly Color Grey = new Color(0.62f, 0.64f, 0.68f);
    static readonly Color Card = new Color(0.098f, 0.106f, 0.118f);

    internal static void Build(Camera cam)
    {
        // The font must be chosen before any Text call, since Text reads _font.
        _font = FindFont();
        // Half the visible height at Depth; with a 60° vertical field of view that is tan 30° ≈
        // 0.577.
        float halfHeight = Depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        var root = new GameObject("YeslaViz_Overlay") { layer = VizScene.Layer };
        Transform t = root.transform;
        t.SetParent(cam.transform, false);
        t.localPosition = new Vector3(0f, 0f, Depth);
        // Scaling by halfHeight / H makes a local y of H reach the top of the view whatever the
        // field of view; at 60° the scale is about 0.577 / 0.466 ≈ 1.24.
        t.localScale = Vector3.one * (halfHeight / H);

        // Speed, top-left.
        _speed = Text(t, "Speed", new Vector2(-0.557f, 0.436f), new Vector2(0.30f, 0.14f), 1.25f, TextAlignmentOptions.TopLeft, Color.white);
        _unit = Text(t, "Unit", new Vector2(-0.552f, 0.296f), new Vector2(0.30f, 0.050f), 0.30f, TextAlignmentOptions.TopLeft, Grey);
        _state = Text(t, "State", new Vector2(-0.552f, 0.241f), new Vector2(0.4f, 0.050f), 0.30f, TextAlignmentOptions.TopLeft, Blue);

        // Speed limit, beside the speed, on a black-bordered sign.
        const float limitX = -0.287f;
        const float limitY = 0.351f;
        // The border quad is 0.012 larger each way and sits slightly farther back (z 0.012 against
        // 0.010), leaving a 0.006 black rim around the white sign.
        Quad(t, "LimitBorder", new Vector2(limitX, limitY), new Vector2(0.118f, 0.118f + 0.04f), Color.black, 0.012f);
        Quad(t, "LimitSign", new Vector2(limitX, limitY), new Vector2(0.106f, 0.106f + 0.04f), Color.white, 0.010f);
        // Both labels start at limitX - 0.053, the sign's left edge, and span its 0.106 width so
        // centred text lines up over the sign.
        _limitTitle = Text(t, "LimitTitle", new Vector2(limitX - 0.053f, limitY + 0.067f), new Vector2(0.106f, 0.050f), 0.15f, TextAlignmentOptions.Top, Color.black);
        // Negative spacing pulls the two lines of the title closer together.
        _limitTitle.lineSpacing = -30f;
        _limit = Text(t, "Limit", new Vector2(limitX - 0.053f, limitY + 0.015f), new Vector2(0.106f, 0.080f), 0.58f, TextAlignmentOptions.Top, Color.black);

        // The next manoeuvre, next to the speed limit: an arrow and two lines, on a dark card.
        var nextSize = new Vector2(0.50f, 0.16f);
        // The centre is offset by half the size so the card's left edge sits at limitX + 0.110,
        // right of the sign, and its top edge at 0.431.
        _nextCard = Quad(t, "NextCard", new Vector2(limitX + 0.110f + nextSize.x * 0.5f, 0.431f - nextSize.y * 0.5f), nextSize, Card, 0.010f);
        Transform nextCard = _nextCard.transform;
        _left = Arrow(false);
        _right = Arrow(true);
        _pin = Pin();
        var arrowObj = new GameObject("Arrow") { layer = VizScene.Layer };
        arrowObj.transform.SetParent(nextCard, false);
        // Placed 0.075 in from the card's left edge and a little nearer the camera than the card,
        // so the icon draws over it.
        arrowObj.transform.localPosition = new Vector3(-nextSize.x * 0.5f + 0.075f, 0f, -0.002f);
        _arrow = arrowObj.AddComponent<MeshFilter>();
        MeshRenderer arrowRenderer = arrowObj.AddComponent<MeshRenderer>();
        arrowRenderer.sharedMaterial = VizScene.Flat(Color.white);
        arrowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Text on the card uses z -0.01 to sit in front of the card quad; the distance line sits
        // above the card's centre and the description just below it.
        _nextDistance = Text(nextCard, "NextDistance", new Vector2(-nextSize.x * 0.5f + 0.15f, 0.030f + 0.080f * 0.5f), new Vector2(0.34f, 0.080f), 0.56f, TextAlignmentOptions.TopLeft, Color.white, -0.01f);
        _nextWhat = Text(nextCard, "NextWhat", new Vector2(-nextSize.x * 0.5f + 0.152f, -0.005f), new Vector2(0.34f, 0.060f), 0.28f, TextAlignmentOptions.TopLeft, Grey, -0.01f);

        // The destination, bottom-right: its name and what's left of the route.
        var destSize = new Vector2(0.44f, 0.13f);
        // Positioned by its bottom-right corner at (0.567, -0.436), 0.03 inside the W and H
        // margins.
        _destCard = Quad(t, "DestCard", new Vector2(0.567f - destSize.x * 0.5f, -0.436f + destSize.y * 0.5f), destSize, Card, 0.010f);
        Transform destCard = _destCard.transform;
        _destName = Text(destCard, "DestName", new Vector2(-destSize.x * 0.5f + 0.030f, 0.052f), new Vector2(destSize.x - 0.06f, 0.060f), 0.36f, TextAlignmentOptions.TopLeft, Color.white, -0.01f);
        _destDetail = Text(destCard, "DestDetail", new Vector2(-destSize.x * 0.5f + 0.030f, -0.005f), new Vector2(destSize.x - 0.06f, 0.050f), 0.27f, TextAlignmentOptions.TopLeft, Grey, -0.01f);

        Core.Log.Msg($"[Viz] overlay text {(_font != null ? "in " + _font.name : "in TextMeshPro's default font")}.");
    }


    internal static void Update(VizInfo info)
    {
        if (_speed == null)
        {
            return;
        }

        bool imp = Imperial();
        // Both values are inflated only for display: a limit of 50 km/h shows as 70, or
        // RoundToInt(43.5) = 43 in mph.
        float show = info.SpeedKmh * ShownSpeed;
        float lim = info.LimitKmh * ShownSpeed;
        _speed.text = Mathf.RoundToInt(imp ? show * 0.621371f : show).ToString();
        _unit.text = imp ? "MPH" : "KM/H";
        _limit.text = Mathf.RoundToInt(imp ? lim * 0.621371f : lim).ToString();
        _limitTitle.text = "SPEED\nLIMIT";
        _state.text = info.State ?? string.Empty;
        _state.color = info.Driving ? Blue : Grey;

        // Any NextStep value without a case leaves icon null, which hides the next-step card
        // below.
        Mesh icon = null;
        string what = null;
        switch (info.Next)
        {
            case NextStep.Left: icon = _left; what = "Turn left"; break;
            case NextStep.Right: icon = _right; what = "Turn right"; break;
            case NextStep.Arrive: icon = _pin; what = string.IsNullOrEmpty(info.Destination) ? "Arrive" : info.Destination; break;
        }
        _nextCard.SetActive(icon != null);
        if (icon != null)
        {
            _arrow.sharedMesh = icon;
            // Under 10 m the distance reads "Now"; otherwise 347 m shows as "350 m".
            _nextDistance.text = info.NextMetres < Now ? "Now" : Distance(info.NextMetres, imp);
            _nextWhat.text = what;
        }

        bool route = !string.IsNullOrEmpty(info.Destination);
        _destCard.SetActive(route);
        if (route)
        {
            _destName.text = info.Destination;
            // A route of 1 m or less shows "Ready" instead of distance and time.
            _destDetail.text = info.RouteMetres > 1f ? Distance(info.RouteMetres, imp) + "  ·  " + Minutes(info) + " min" : "Ready";
        }
    }


    /// <summary>Journey minutes at a typical speed in this zone: 75% of the limit, with a floor.</summary>
    static int Minutes(VizInfo info)
    {
        // A limit of 40 km/h gives 30 km/h; a zero limit falls back to the 15 km/h floor.
        float speed = Mathf.Max(info.LimitKmh * 0.75f, 15f);
        // Converts km/h to m/s, then seconds to minutes, rounding up: 2000 m at 30 km/h (8.33 m/s)
        // is 240 s, so 4 min; the result is never below 1.
        return Mathf.Max(1, Mathf.CeilToInt(info.RouteMetres / (speed / 3.6f) / 60f));
    }


    internal static string Distance(float metres, bool imperial)
    {
        if (imperial)
        {
            // Imperial switches to miles once the distance reaches 1000 ft, about 305 m: 400 m is
            // 1312 ft and shows "0.2 mi", while 200 m is 656 ft and shows "660 ft".
            float ft = metres * 3.28084f;
            if (ft >= 1000f)
            {
                return (metres / 1609.34f).ToString("F1") + " mi";
            }
            return (Mathf.Round(ft / Now) * Now).ToString("F0") + " ft";
        }
        // Metric switches to kilometres with one decimal at 1000 m, so 1500 m shows "1.5 km".
        if (metres >= 1000f)
        {
            return (metres / 1000f).ToString("F1") + " km";
        }
        return (Mathf.Round(metres / Now) * Now).ToString("F0") + " m";
    }


    static bool Imperial()
    {
        // Without a Settings instance the overlay falls back to metric.
        return Singleton<Settings>.InstanceExists && Singleton<Settings>.Instance.UnitType == Settings.EUnitType.Imperial;
    }


    /// <summary>The font to use, scored by name: Open Sans preferred, bold over regular, italics avoided.</summary>
    internal static TMP_FontAsset FindFont()
    {
        TMP_FontAsset best = null;
        int bestScore = -1;
        foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (f == null)
            {
                continue;
            }

            string name = f.name.ToLowerInvariant();
            // Open Sans adds 2, bold or semibold adds 1 and italic takes 2 away: OpenSans-Bold
            // scores 3, OpenSans-Regular 2, OpenSans-BoldItalic 1.
            int score = (name.Contains("opensans") || name.Contains("open sans")) ? 2 : 0;
            if (name.Contains("semibold") || name.Contains("bold"))
            {
                score += 1;
            }
            if (name.Contains("italic"))
            {
                score -= 2;
            }
            // Strict comparison keeps the first font found on a tie; starting from -1 means a font
            // scoring -1 or lower is never chosen, and if none scores at least 0 the result is
            // null and Text leaves TextMeshPro's default font.
            if (score > bestScore)
            {
                best = f;
                bestScore = score;
            }
        }
        return best;
    }


    /// <summary>Forgets the overlay's objects, so a new world builds them again.</summary>
    internal static void Reset()
    {
        // The objects go with the picture's root; the arrow and pin meshes are kept from unloads,
        // so they are destroyed here. The next Build makes a fresh set.
        if (_left != null) Object.Destroy(_left);
        if (_right != null) Object.Destroy(_right);
        if (_pin != null) Object.Destroy(_pin);
        // The text and card objects are not destroyed here, only forgotten.
        _speed = _unit = _limit = _limitTitle = _state = _nextDistance = _nextWhat = _destName = _destDetail = null;
        _nextCard = _destCard = null;
        _arrow = null;
        _left = _right = _pin = null;
    }

    static TextMeshPro Text(Transform root, string name, Vector2 topLeft, Vector2 size, float fontSize, TextAlignmentOptions align, Color colour, float z = 0f)
    {
        var go = new GameObject(name) { layer = VizScene.Layer };
        go.transform.SetParent(root, false);
        var t = go.AddComponent<TextMeshPro>();
        if (_font != null)
        {
            t.font = _font;
        }
        t.fontSize = fontSize;
        t.alignment = align;
        t.color = colour;
        // With wrapping off and overflow on, text longer than its box spills past it instead of
        // wrapping or being cut.
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        // Pivot at the top-left corner, so the given position is that corner.
        t.rectTransform.pivot = new Vector2(0f, 1f);
        // With the pivot at the top-left, the box extends right and down from the given position.
        t.rectTransform.sizeDelta = size;
        t.transform.localPosition = new Vector3(topLeft.x, topLeft.y, z);
        t.text = string.Empty;
        return t;
    }


    static GameObject Quad(Transform root, string name, Vector2 centre, Vector2 size, Color colour, float z)
    {
        var go = new GameObject(name) { layer = VizScene.Layer };
        go.transform.SetParent(root, false);
        go.transform.localPosition = new Vector3(centre.x, centre.y, z);
        var mesh = new Mesh { name = "YeslaViz_" + name };
        float hx = size.x * 0.5f, hy = size.y * 0.5f;
        // Vertices run bottom-left, bottom-right, top-left, top-right around the given centre.
        mesh.vertices = new[] { new Vector3(-hx, -hy, 0f), new Vector3(hx, -hy, 0f), new Vector3(-hx, hy, 0f), new Vector3(hx, hy, 0f) };
        // Both triangles wind clockwise as seen from the camera looking along +z, which Unity
        // treats as the front face.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = VizScene.Flat(colour);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }


    /// <summary>A left or right turn as a head-on silhouette: a stem, a bend, and a chevron at its end.</summary>
    static Mesh Arrow(bool right)
    {
        // m mirrors every x coordinate, so the left arrow's head points to negative x and the
        // right arrow's to positive x from the same figures.
        float m = right ? -1f : 1f;
        var v = new System.Collections.Generic.List<Vector3>();
        var tr = new System.Collections.Generic.List<int>();
        // The stem rises from y -0.045 to 0.019; the bend overlaps its top and reaches to x
        // -0.020, past the head's base at -0.018, so the pieces join without a gap.
        Rect(v, tr, 0.011f * m, 0.029f * m, -0.045f, 0.019f); // stem
        Rect(v, tr, -0.020f * m, 0.029f * m, 0.001f, 0.019f); // bend
        // Index of the first head vertex, so the triangle refers to vertices added after both
        // rectangles.
        int head = v.Count;
        v.Add(new Vector3(-0.048f * m, 0.010f, 0f));
        v.Add(new Vector3(-0.018f * m, 0.036f, 0f));
        v.Add(new Vector3(-0.018f * m, -0.016f, 0f));
        tr.Add(head);
        tr.Add(head + 1);
        tr.Add(head + 2);
        return Build(right ? "YeslaViz_ArrowRight" : "YeslaViz_ArrowLeft", v, tr);
    }


    /// <summary>An arrival marker: a round head over a point.</summary>
    static Mesh Pin()
    {
        var v = new System.Collections.Generic.List<Vector3>();
        var tr = new System.Collections.Generic.List<int>();
        const int seg = 20;
        // Centre of the round head; every fan triangle shares this vertex at index 0.
        v.Add(new Vector3(0f, 0.012f, 0f));
        // Runs seg + 1 times so the last ring vertex repeats the first and closes the circle,
        // giving 20 triangles.
        for (int i = 0; i <= seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg;
            v.Add(new Vector3(Mathf.Cos(a) * 0.024f, 0.012f + Mathf.Sin(a) * 0.024f, 0f));
            if (i > 0)
            {
                tr.Add(0);
                // Ring vertex i sits at index i + 1 because the centre took index 0, so each
                // triangle joins the previous ring vertex to this one.
                tr.Add(i + 1);
                tr.Add(i);
            }
        }
        // The nib's top corners at y -0.001 fall just inside the circle, so the point hangs down
        // to -0.045 joined to the head.
        int nib = v.Count;
        v.Add(new Vector3(-0.020f, -0.001f, 0f));
        v.Add(new Vector3(0.020f, -0.001f, 0f));
        v.Add(new Vector3(0f, -0.045f, 0f));
        tr.Add(nib);
        tr.Add(nib + 1);
        tr.Add(nib + 2);
        return Build("YeslaViz_Pin", v, tr);
    }


    static void Rect(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t, float x0, float x1, float y0, float y1)
    {
        // Base index, so the six indices refer to this rectangle's four vertices wherever the list
        // already stands.
        int b = v.Count;
        v.Add(new Vector3(x0, y0, 0f));
        v.Add(new Vector3(x1, y0, 0f));
        v.Add(new Vector3(x0, y1, 0f));
        v.Add(new Vector3(x1, y1, 0f));
        // Same two-triangle layout as Quad.
        t.Add(b); t.Add(b + 2); t.Add(b + 1);
        t.Add(b + 1); t.Add(b + 2); t.Add(b + 3);
    }


    static Mesh Build(string name, System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t)
    {
        var m = new Mesh { name = name };
        m.vertices = v.ToArray();
        m.triangles = t.ToArray();
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontSave;
        return m;
    }
}
