using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Yesla.Vehicle;

/// <summary>
/// Puts the Yesla's body on the donor car. The donor's renderers are
/// hidden, not destroyed, and the model's parts are built in their place:
/// body LODs, moving parts, cabin, paint, lamps and wheels.
/// </summary>
internal static partial class YeslaBody
{
    /// <summary>Lit lamp colours.</summary>
    private static readonly Color HeadOn = new(1f, 0.97f, 0.9f);
    private static readonly Color BrakeOn = new(1f, 0.03f, 0.02f);
    private static readonly Color TailOn = new(0.25f, 0.008f, 0.005f);
    private static readonly Color ReverseOn = Color.white;

    internal static float PaintMetallic = 0.45f;
    internal static float PaintSmoothness = 0.9f;

    /// <summary>The spot light behind the bumper.</summary>
    internal static float ReverseLightIntensity = 4f;
    internal static float ReverseLightRange = 9f;
    internal static float ReverseLightAngle = 120f;
    internal static float ReverseLightTilt = 30f;

    private const float WheelTransformY = -0.302f;
    private const float WheelRestCentreY = -0.35f;

    /// <summary>
    /// The vehicle's origin offset in model space. Applied to the model
    /// root, the wheels, the axle markers, the bounds and the frunk.
    /// </summary>
    private const float ModelOffsetZ = 0.0985f;

    private const float BeamAhead = 0.02f;

    /// <summary>The lit tail-lamp material, made from the brake lamp's.</summary>
    internal static Material TailMat;

    /// <returns>true when the Yesla body was fitted.</returns>
    internal static bool Apply(GameObject car)
    {
        var model = GlbModel.LoadEmbedded();
        if (model == null) return false;

        var layout = YeslaLayout.Default;
        var lv = car.GetComponent<LandVehicle>();
        var modelFolder = lv.vehicleModel != null ? lv.vehicleModel.transform : null;
        if (modelFolder == null)
        {
            Core.Log.Error("[Body] the donor has no vehicle model - keeping the donor look.");
            return false;
        }
        var lod = modelFolder.GetComponentInChildren<LODGroup>(true);
        if (lod == null)
        {
            Core.Log.Error("[Body] the donor body has no LODGroup - keeping the donor look.");
            return false;
        }
        var donorOff = HideRenderers(lod.transform);
        var layer = lod.gameObject.layer;

        // The model's base sits one wheel radius below the wheel's rest centre, so the tyres touch
        // the ground: -0.35 - 0.3324 = -0.6824 with the default layout.
        var wheelY = WheelRestCentreY - layout.WheelRadius;
        var modelRoot = new GameObject("YeslaModel");
        modelRoot.layer = layer;
        modelRoot.transform.SetParent(lod.transform, false);
        // ModelOffsetZ moves the model forward in the same way as the wheels, axle markers, bounds
        // and frunk, so all of them stay lined up.
        modelRoot.transform.localPosition = new Vector3(0f, wheelY, ModelOffsetZ);

        var renderers = new List<Renderer>[3];
        var paint = new List<MeshRenderer>();
        var head = new List<MeshRenderer>();
        var brake = new List<MeshRenderer>();
        var reverse = new List<MeshRenderer>();
        /// Sorted at build: the paint and the lights, which the painting
        /// machine and VehicleLights look for.
        void Sort(MeshRenderer r, GlbModel.Part part, Transform parent, bool lod0)
        {
            // The checks are tried in this order, so a material that fits several groups counts
            // only in the first. Only LOD0 fits a plate, so there is one plate per car.
            if (GlbModel.InGroup(part.MaterialName, "Paint")) paint.Add(r);
            else if (GlbModel.InGroup(part.MaterialName, "Light_Head")) head.Add(r);
            else if (GlbModel.InGroup(part.MaterialName, "Light_Brake")) brake.Add(r);
            else if (GlbModel.InGroup(part.MaterialName, "Light_Reverse")) reverse.Add(r);
            else if (lod0 && GlbModel.InGroup(part.MaterialName, "Licence_Plate"))
                Plate.Fit(parent, r, layer);
        }

        for (var i = 0; i < 3; i++)
        {
            renderers[i] = new List<Renderer>();
            var nodeName = "Body_LOD" + i;
            if (!model.Nodes.TryGetValue(nodeName, out var nodeParts))
            {
                Core.Log.Warning($"[Body] the model has no {nodeName}.");
                continue;
            }
            var holder = new GameObject(nodeName);
            holder.layer = layer;
            holder.transform.SetParent(modelRoot.transform, false);
            foreach (var part in nodeParts)
            {
                var r = AddPart(holder.transform, part, layer);
                renderers[i].Add(r);
                Sort(r, part, holder.transform, i == 0);
            }
        }

        /// The moving parts: each gets its own Transform under the model
        /// root, at its hinge's pivot. A hinge the model has no meshes for
        /// is logged and skipped.
        var moving = 0;
        foreach (var pair in model.Hinges)
        {
            if (!model.Nodes.TryGetValue(pair.Key, out var nodeParts))
            {
                Core.Log.Warning($"[Body] hinge {pair.Key} has no meshes.");
                continue;
            }
            var holder = new GameObject("Yesla_" + pair.Key);
            holder.layer = layer;
            holder.transform.SetParent(modelRoot.transform, false);
            holder.transform.localPosition = pair.Value.Pivot;
            // A later hinge with the same key overwrites the axis stored for an earlier one.
            MovingParts.Axes[pair.Key] = pair.Value.Axis;
            foreach (var part in nodeParts)
            {
                var r = AddPart(holder.transform, part, layer);
                // Moving parts are only in LOD0, so doors and lids disappear once the body drops
                // to LOD1.
                renderers[0].Add(r);
                Sort(r, part, holder.transform, true);
            }
            moving++;
        }

        /// Cabin_LOD0 merges into the LOD0 assembly.
        if (model.Nodes.TryGetValue("Cabin_LOD0", out var cabinHiParts))
        {
            var holder = new GameObject("Cabin_LOD0");
            holder.layer = layer;
            holder.transform.SetParent(modelRoot.transform, false);
            foreach (var part in cabinHiParts)
            {
                renderers[0].Add(AddPart(holder.transform, part, layer));
            }
        }
        else
        {
            Core.Log.Warning("[Body] the model has no Cabin_LOD0 - the car has no interior.");
        }

        /// The HI cabin is built switched off.
        if (model.Nodes.TryGetValue("Cabin_HI", out var hiParts))
        {
            var holder = new GameObject("Cabin_HI");
            holder.layer = layer;
            // The holder is switched off before parenting, so the HI cabin is never active under
            // the car.
            holder.SetActive(false);
            holder.transform.SetParent(modelRoot.transform, false);
            foreach (var part in hiParts)
            {
                AddPart(holder.transform, part, layer);
            }
        }
        else
        {
            Core.Log.Warning("[Body] the model has no Cabin_HI - the driver sees the low cabin.");
        }

        /// Body_Viz is built switched off as well.
        if (model.Nodes.TryGetValue("Body_Viz", out var vizParts))
        {
            var holder = new GameObject("Body_Viz");
            holder.layer = layer;
            holder.SetActive(false);
            holder.transform.SetParent(modelRoot.transform, false);
            foreach (var part in vizParts)
            {
                AddPart(holder.transform, part, layer);
            }
        }
        else
        {
            Core.Log.Warning("[Body] the model has no Body_Viz - the visualisation has no car.");
        }

        /// The LODs switch at the donor's screen-height fractions, where the
        /// donor has them.
        var donorLods = lod.GetLODs();
        var lods = new Il2CppReferenceArray<LOD>(3);
        for (var i = 0; i < 3; i++)
        {
            float fraction;
            // When the donor has fewer than three LODs, the missing levels switch at 1% of screen
            // height.
            if (i < donorLods.Length) fraction = donorLods[i].screenRelativeTransitionHeight;
            else fraction = 0.01f;
            lods[i] = new LOD
            {
                screenRelativeTransitionHeight = fraction,
                renderers = ToArray(renderers[i]),
            };
        }
        // SetLODs replaces the donor's levels with the Yesla's renderers. The donor renderers are
        // only disabled, so they stay in the scene but are no longer in any LOD.
        lod.SetLODs(lods);
        lod.RecalculateBounds();

        /// The first body material is the car's paint.
        if (paint.Count > 0 && paint[0].sharedMaterial != null)
        {
            // Only the first paint renderer's shared material is changed. Other paint renderers
            // using a different material keep their original finish.
            Finish(paint[0].sharedMaterial);
        }

        // This runs even with no paint renderers, in which case BodyMeshes becomes empty.
        BindColour(lv, paint);
        BindLights(car, head, brake, reverse);
        PlaceBeams(car, head);

        var wheels = FitWheels(lv, model, layout, layer);
        FitBounds(lv, layout, wheelY);
        HideExhaust(lod.transform);
        AddFrunk(car, layout);
        Core.Log.Msg($"[Body] Yesla body on: {donorOff} donor renderer(s) off, " +
            $"LODs {renderers[0].Count}/{renderers[1].Count}/{renderers[2].Count}" +
            $" part(s), {moving} moving part(s), {paint.Count} paint, " +
            $"lights {head.Count} head / {brake.Count} brake / {reverse.Count} reverse, " +
            $"{wheels} wheel(s).");
        return true;
    }

    /// <summary>
    /// A paint material with the finish of the Yesla's shell:
    /// metallic, smooth.
    /// </summary>
    internal static void Finish(Material paint)
    {
        paint.SetFloat("_Metallic", PaintMetallic);
        paint.SetFloat("_Smoothness", PaintSmoothness);
    }

    private static MeshRenderer AddPart(Transform parent, GlbModel.Part part, int layer)
    {
        var go = new GameObject(part.MaterialName) { layer = layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = part.Material;
        return renderer;
    }

    /// <returns>how many renderers it switched off (the ones that were on).</returns>
    private static int HideRenderers(Transform t)
    {
        var count = 0;
        foreach (var renderer in t.GetComponentsInChildren<MeshRenderer>(true))
        {
            // The count only includes renderers that were enabled, but every renderer ends up
            // disabled.
            if (renderer.enabled) count++;
            renderer.enabled = false;
        }
        return count;
    }

    /// <summary>
    /// The painting machine repaints the renderers listed on the
    /// VehicleColor, so every paint renderer is listed there, material 0.
    /// </summary>
    private static void BindColour(LandVehicle lv, List<MeshRenderer> paint)
    {
        if (lv.Color == null)
        {
            Core.Log.Warning("[Body] no VehicleColor on the donor - the Yesla cannot be repainted.");
            return;
        }
        // The array is built fresh and replaces the donor's list, so the old body meshes are no
        // longer repainted.
        var meshes = new Il2CppReferenceArray<VehicleColor.BodyMesh>(paint.Count);
        for (var i = 0; i < paint.Count; i++)
        {
            meshes[i] = new VehicleColor.BodyMesh { Renderer = paint[i], MaterialIndex = 0 };
        }
        lv.Color.BodyMeshes = meshes;
    }

    /// <summary>
    /// Binds the head, brake and reverse lamps to VehicleLights. Each group's
    /// own material is its off state; the lit state is an emissive copy.
    /// </summary>
    private static void BindLights(GameObject car, List<MeshRenderer> head, List<MeshRenderer> brake,
        List<MeshRenderer> reverse)
    {
        var lights = car.GetComponent<VehicleLights>();
        if (lights == null)
        {
            Core.Log.Warning("[Body] no VehicleLights on the donor - the Yesla lamps stay dark.");
            return;
        }
        lights.headLightMeshes = ToMeshArray(head);
        var headMat = GroupMaterial("Light_Head", head);
        if (headMat != null)
        {
            lights.headLightMat_Off = headMat;
            lights.headlightMat_On = GlbModel.Emissive(headMat, HeadOn, "Yesla_Light_Head_On", true);
        }
        lights.brakeLightMeshes = ToMeshArray(brake);
        var brakeMat = GroupMaterial("Light_Brake", brake);
        if (brakeMat != null)
        {
            lights.brakeLightMat_Off = brakeMat;
            lights.brakeLightMat_On = GlbModel.Emissive(brakeMat, BrakeOn, "Yesla_Light_Brake_On", true);
            // The tail material is made only when a brake material exists, so TailMat stays null
            // for a model without brake lamps.
            TailMat = GlbModel.Emissive(brakeMat, TailOn, "Yesla_Light_Tail_On", true);
        }
        // The lamp meshes are assigned even when the group is empty. VehicleLights is told there
        // are reverse lights only when at least one renderer was found.
        lights.hasReverseLights = reverse.Count > 0;
        lights.reverseLightMeshes = ToMeshArray(reverse);
        var reverseMat = GroupMaterial("Light_Reverse", reverse);
        if (reverseMat != null)
        {
            lights.reverseLightMat_Off = reverseMat;
            lights.reverseLightMat_On = GlbModel.Emissive(reverseMat, ReverseOn, "Yesla_Light_Reverse_On", false);
            AddReverseLight(car, lights, reverse);
        }
    }

    /// <summary>
    /// The donor's headlight beams - its spot lights facing ahead - are moved to
    /// the Yesla's head lamps: each beam to the lamps on its own side, at their
    /// height, just ahead of their foremost vertex.
    /// </summary>
    private static void PlaceBeams(GameObject car, List<MeshRenderer> head)
    {
        var t = car.transform;
        var beams = new List<Light>();
        foreach (var light in car.GetComponentsInChildren<Light>(true))
        {
            if (light.type == LightType.Spot && t.InverseTransformDirection(light.transform.forward).z > 0.5f) beams.Add(light);
        }
        if (beams.Count == 0)
        {
            Core.Log.Warning("[Body] the donor has no headlight beams - the Yesla lamps light nothing ahead.");
            return;
        }
        /// The lamp vertices in the car's own space, left (x < 0) and right.
        var found = new bool[2];
        var sides = new Bounds[2];
        foreach (var renderer in head)
        {
            var mf = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) continue;
            var toCar = t.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            foreach (var v in mf.sharedMesh.vertices)
            {
                var p = toCar.MultiplyPoint3x4(v);
                var side = p.x < 0f ? 0 : 1;
                if (!found[side]) sides[side] = new Bounds(p, Vector3.zero);
                else sides[side].Encapsulate(p);
                found[side] = true;
            }
        }
        if (!found[0] && !found[1])
        {
            Core.Log.Warning("[Body] the head lamps have no mesh vertices - the headlight beams stay where the donor had them.");
            return;
        }
        foreach (var beam in beams)
        {
            // A beam keeps its side; with lamps on one side only, every beam goes there.
            var side = t.InverseTransformPoint(beam.transform.position).x < 0f ? 0 : 1;
            if (!found[side]) side = 1 - side;
            var lamp = sides[side];
            beam.transform.position = t.TransformPoint(new Vector3(lamp.center.x, lamp.center.y, lamp.max.z + BeamAhead));
        }
        Core.Log.Msg($"[Body] {beams.Count} headlight beam(s) placed {BeamAhead} m ahead of the head lamps.");
    }

    /// <summary>
    /// The reverse lamps carry no light source of their own, so a spot light
    /// is placed just behind the rearmost reverse-lamp vertex, at the lamps'
    /// height, and handed to VehicleLights as its reverse light source.
    /// </summary>
    private static void AddReverseLight(GameObject car, VehicleLights lights, List<MeshRenderer> reverse)
    {
        var t = car.transform;
        var found = false;
        var lampBounds = new Bounds();
        foreach (var renderer in reverse)
        {
            var mf = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) continue;
            /// The lamp vertices in the car's own space.
            var toCar = t.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            foreach (var v in mf.sharedMesh.vertices)
            {
                var p = toCar.MultiplyPoint3x4(v);
                if (!found)
                {
                    // The first vertex seeds the box. A default Bounds would include the origin
                    // and pull lampBounds.min toward zero.
                    lampBounds = new Bounds(p, Vector3.zero);
                    found = true;
                }
                else
                {
                    lampBounds.Encapsulate(p);
                }
            }
        }
        if (!found)
        {
            Core.Log.Warning("[Body] the reverse lamps have no mesh vertices - no reverse light on the ground.");
            return;
        }
        var go = new GameObject("YeslaReverseLight");
        go.transform.SetParent(t, false);
        /// Facing backwards, tilted down.
        go.transform.localPosition = new Vector3(0f, lampBounds.center.y, lampBounds.min.z - 0.05f);
        // Yaw 180 points the spot backwards, and the positive pitch tilts it down toward the
        // ground.
        go.transform.localRotation = Quaternion.Euler(ReverseLightTilt, 180f, 0f);
        var light = go.AddComponent<Light>();
        light.type = LightType.Spot;
        light.color = Color.white;
        light.intensity = ReverseLightIntensity;
        light.range = ReverseLightRange;
        light.spotAngle = ReverseLightAngle;
        light.shadows = LightShadows.None;
        /// Off until VehicleLights switches it on.
        light.enabled = false;
        var sources = new Il2CppReferenceArray<Light>(1);
        sources[0] = light;
        lights.reverseLightSources = sources;
        Core.Log.Msg($"[Body] reverse light at {go.transform.localPosition:F2} (car space), " +
            $"{ReverseLightIntensity} intensity, {ReverseLightRange} m.");
    }

    /// <summary>
    /// A lamp group's material: the first renderer's. VehicleLights swaps the
    /// whole group to one off/on pair, so a group with more than one
    /// material is reported.
    /// </summary>
    private static Material GroupMaterial(string group, List<MeshRenderer> renderers)
    {
        if (renderers.Count == 0)
        {
            Core.Log.Warning($"[Body] the model has no {group} renderers - that lamp group stays as the donor had it.");
            return null;
        }
        var material = renderers[0].sharedMaterial;
        if (material == null)
        {
            Core.Log.Error($"[Body] the first {group} renderer has no material - that lamp group keeps the donor's materials.");
            return null;
        }
        var names = new HashSet<string>();
        foreach (var renderer in renderers) names.Add(renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "(none)");
        if (names.Count > 1)
        {
            Core.Log.Warning($"[Body] the {group} renderers use {names.Count} different materials ({string.Join(", ", names)}); " +
                $"VehicleLights swaps the group to one material, so every lamp takes {material.name} once it switches.");
        }
        return material;
    }

    private static int FitWheels(LandVehicle lv, GlbModel model, YeslaLayout layout, int layer)
    {
        model.Nodes.TryGetValue("Wheel", out var wheelParts);
        model.Nodes.TryGetValue("Wheel_LOD1", out var wheelLodParts);
        if (wheelParts == null)
        {
            Core.Log.Error("[Body] the model has no Wheel - keeping the donor wheels.");
            return 0;
        }

        var wheels = 0;
        foreach (var wheel in lv.GetComponentsInChildren<Wheel>(true))
        {
            var t = wheel.transform;
            // Positive local x counts as the left side here and positive z as the front axle, so a
            // donor wheel that sits exactly on zero is treated as right or rear.
            var leftSide = t.localPosition.x > 0f;
            var frontAxle = t.localPosition.z > 0f;
            t.localPosition = new Vector3(
                (leftSide ? 1f : -1f) * layout.WheelX, WheelTransformY,
                (frontAxle ? layout.WheelZ : -layout.WheelZ) + ModelOffsetZ);

            var scale = t.localScale.y;
            if (wheel.wheelCollider != null)
            {
                // The collider radius is scaled by the wheel transform, so it is divided by that
                // scale. At scale 0.5 the collider gets 0.6648 and the wheel stays 0.3324 m in
                // world terms.
                wheel.wheelCollider.radius = layout.WheelRadius / scale;
            }
            else
            {
                Core.Log.Warning($"[Body] wheel {t.name} has no WheelCollider.");
            }

            if (wheel.wheelModel == null)
            {
                Core.Log.Warning($"[Body] wheel {t.name} has no model transform - no Yesla wheel there.");
                continue;
            }
            /// The donor wheel's renderers are hidden; the Yesla wheel is
            /// built under its model transform, its scale compensated and
            /// mirrored on the left side.
            HideRenderers(wheel.wheelModel);

            var wheelRoot = new GameObject("YeslaWheel");
            wheelRoot.layer = layer;
            wheelRoot.transform.SetParent(wheel.wheelModel, false);
            // Inverting the parent's scale keeps the wheel mesh at model size. The negative x
            // mirrors one mesh for the left side, so only one wheel mesh is needed.
            wheelRoot.transform.localScale = new Vector3(
                (leftSide ? -1f : 1f) / scale, 1f / scale, 1f / scale);
            var lod = new List<Renderer>();
            foreach (var part in wheelParts)
            {
                lod.Add(AddPart(wheelRoot.transform, part, layer));
            }
            var whLod1 = new List<Renderer>();
            if (wheelLodParts != null)
            {
                var whLod1Root = new GameObject("LOD1");
                whLod1Root.layer = layer;
                whLod1Root.transform.SetParent(wheelRoot.transform, false);
                foreach (var part in wheelLodParts)
                {
                    whLod1.Add(AddPart(whLod1Root.transform, part, layer));
                }
            }
            var group = wheelRoot.AddComponent<LODGroup>();
            // LOD1 is added only when the model has Wheel_LOD1. Without it the wheel has a single
            // LOD and is culled below 3% of screen height.
            var wheelLods = new Il2CppReferenceArray<LOD>(whLod1.Count > 0 ? 2 : 1);
            wheelLods[0] = new LOD { screenRelativeTransitionHeight = 0.03f, renderers = ToArray(lod) };
            if (whLod1.Count > 0)
            {
                wheelLods[1] = new LOD { screenRelativeTransitionHeight = 0.004f, renderers = ToArray(whLod1) };
            }
            group.SetLODs(wheelLods);
            group.RecalculateBounds();

            /// The caliper sits on the wheel transform, at the wheel model's
            /// position, so it does not spin with the wheel.
            if (model.Nodes.TryGetValue(frontAxle ? "Caliper_F" : "Caliper_R", out var caliperParts))
            {
                var caliper = new GameObject("YeslaCaliper");
                caliper.layer = layer;
                caliper.transform.SetParent(t, false);
                // The world position is set after parenting, so the caliper matches the spinning
                // model's centre but stays fixed under the wheel transform.
                caliper.transform.position = wheel.wheelModel.position;
                caliper.transform.localScale = new Vector3(
                    (leftSide ? -1f : 1f) / scale, 1f / scale, 1f / scale);
                var caliperRenderers = new List<Renderer>();
                foreach (var part in caliperParts)
                {
                    caliperRenderers.Add(AddPart(caliper.transform, part, layer));
                }
                var caliperGroup = caliper.AddComponent<LODGroup>();
                var caliperLods = new Il2CppReferenceArray<LOD>(1);
                caliperLods[0] = new LOD { screenRelativeTransitionHeight = 0.03f, renderers = ToArray(caliperRenderers) };
                caliperGroup.SetLODs(caliperLods);
                caliperGroup.RecalculateBounds();
            }
            else
            {
                Core.Log.Warning($"[Body] the model has no {(frontAxle ? "Caliper_F" : "Caliper_R")} - " +
                    $"wheel {t.name} has no caliper.");
            }
            wheels++;
        }

        /// The axle markers follow the new wheel positions.
        var root = lv.transform;
        SetZ(root.Find("FrontAxlePosition"), layout.WheelZ + ModelOffsetZ);
        SetZ(root.Find("RearAxlePosition"), -layout.WheelZ + ModelOffsetZ);
        return wheels;
    }

    private static void SetZ(Transform t, float z)
    {
        if (t == null)
        {
            Core.Log.Warning("[Body] axle marker missing on the donor.");
            return;
        }
        var p = t.localPosition;
        t.localPosition = new Vector3(p.x, p.y, z);
    }

    /// <summary>
    /// The donor's bounding box takes the body's size: from the model's
    /// base up by the body's height, the body's width, and from the rear
    /// to the nose.
    /// </summary>
    private static void FitBounds(LandVehicle lv, YeslaLayout layout, float modelOffsetY)
    {
        if (lv.boundingBox == null)
        {
            Core.Log.Warning("[Body] the donor has no bounding box.");
            return;
        }
        var t = lv.boundingBox.transform;
        var bottom = modelOffsetY;
        var top = modelOffsetY + layout.Height;
        // The box is centred between the rear and the nose, shifted by the same offset as the
        // model. With the defaults this is (-2.4777+2.2189)/2+0.0985 = -0.0309.
        var centerZ = (layout.MinZ + layout.MaxZ) / 2f + ModelOffsetZ;
        // The vertical centre is halfway between the model base and the roof: with the defaults
        // -0.6824 + 0.7001 = 0.0177.
        t.localPosition = new Vector3(0f, (bottom + top) / 2f, centerZ);
        // Scale is used as size here, so the box is the body's width, height and length
        // (2.2189+2.4777 = 4.6966 m).
        t.localScale = new Vector3(layout.BodyWidth, layout.Height, layout.MaxZ - layout.MinZ);
    }

    /// <summary>
    /// The frunk version of the donor's trunk access point: a copy of it,
    /// mirrored to the nose.
    /// </summary>
    private static void AddFrunk(GameObject car, YeslaLayout layout)
    {
        var accessPoints = car.GetComponentsInChildren<StorageEntityInteractable>(true);
        if (accessPoints.Length == 0)
        {
            Core.Log.Warning("[Body] the donor has no storage access point - the Yesla has no frunk.");
            return;
        }
        // Only the first storage access point is copied.
        var trunk = accessPoints[0].transform;
        var carT = car.transform;
        var carSpace = carT.InverseTransformPoint(trunk.position);
        /// The trunk's distance from the rear of the body marks the spot at the nose.
        var fromRear = carSpace.z - (layout.MinZ + ModelOffsetZ);
        var copy = Object.Instantiate(trunk.gameObject, trunk.parent);
        copy.name = "YeslaFrunkInteraction";
        copy.transform.position = carT.TransformPoint(
            new Vector3(carSpace.x, carSpace.y, layout.MaxZ + ModelOffsetZ - fromRear));
        // The copy keeps the trunk's rotation rather than being turned around, so only its
        // position is mirrored.
        copy.transform.rotation = trunk.rotation;

        /// The copy's prompt is relabelled.
        var interactable = copy.GetComponent<InteractableObject>();
        if (interactable != null) interactable.SetMessage("Access frunk");
        else Core.Log.Warning("[Body] the frunk access point has no InteractableObject - it keeps the trunk's prompt.");

        Core.Log.Msg($"[Body] frunk access point at {carT.InverseTransformPoint(copy.transform.position):F2} " +
            $"(trunk {carSpace:F2}, {trunk.name}).");
    }

    /// <summary>The old car's exhaust smoke: the Yesla has none.</summary>
    private static void HideExhaust(Transform t)
    {
        foreach (var transform in t.GetComponentsInChildren<Transform>(true))
        {
            // The match is a prefix and is case-sensitive. Objects are deactivated, not destroyed.
            if (transform.name.StartsWith("SmokeParticles", System.StringComparison.Ordinal))
                transform.gameObject.SetActive(false);
        }
    }

    private static Il2CppReferenceArray<Renderer> ToArray(List<Renderer> list)
    {
        var array = new Il2CppReferenceArray<Renderer>(list.Count);
        for (var i = 0; i < list.Count; i++) array[i] = list[i];
        return array;
    }

    private static Il2CppReferenceArray<MeshRenderer> ToMeshArray(List<MeshRenderer> list)
    {
        var array = new Il2CppReferenceArray<MeshRenderer>(list.Count);
        for (var i = 0; i < list.Count; i++) array[i] = list[i];
        return array;
    }
}
