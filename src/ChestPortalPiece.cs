/*
 * Builds and registers the chest portal piece from vanilla parts: the wood portal's frame and
 * swirl, an iron material, an eitr mesh and a stone block mesh. If any part is missing, it logs
 * which ones and registers nothing. The prefab root holds a rig, the rig holds a seat, and the
 * seat holds a scaled portal model. A ChestPortalLook on the root gets the seat, mouth, swirl,
 * glow, cube mesh and tinted iron, so it can fit the seat to a host and animate it at runtime.
 * Clamps, cradle and braces are scaled copies of the block mesh in dark iron.
 */
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ConveyorBelts
{
    // A portal that sits on a chest: pick it up, walk to the next chest, place it to open the chest underneath.
    internal static class ChestPortalPiece
    {
        public const string Label = "Chest portal";

        public static void Register()
        {
            // Each Find result is null when the wood portal prefab is absent.
            var wood = PrefabManager.Instance.GetPrefab("portal_wood");
            var source = wood ? wood.transform.Find("New/small_portal") : null;
            var fx = wood ? wood.transform.Find("_target_found_red/Particle System") : null;

            // Iron takes the first renderer, eitr takes the first whose material name starts with
            // "eitr", and wall takes the one whose mesh name starts with "Cube.007". That mesh
            // then becomes the cube for every box.
            var iron = Renderer("Iron", r => true);
            var eitr = Renderer("Eitr", r => r.sharedMaterial && r.sharedMaterial.name.StartsWith("eitr"));
            var wall = Renderer("stone_wall_1x1", r => { var mf = r.GetComponent<MeshFilter>(); return mf && mf.sharedMesh && mf.sharedMesh.name.StartsWith("Cube.007"); });
            // Casting a Unity object to bool gives false when it is missing, so the log shows
            // exactly which part failed.
            if (!source || !fx || !iron || !eitr || !wall)
            { Jotunn.Logger.LogError($"Chest portal not registered: a vanilla part is missing (portal frame {(bool)source}, swirl {(bool)fx}, iron {(bool)iron}, eitr {(bool)eitr}, stone block {(bool)wall})"); return; }
            var cube = wall.GetComponent<MeshFilter>().sharedMesh;
            // Tinted copies the iron material, so the vanilla one keeps its colour. The dark grey
            // copy is for clamps and straps, and the near-black copy is for the hole.
            var black = Tinted(iron.sharedMaterial, "conveyorchestportal_iron", new Color(0.28f, 0.28f, 0.30f));
            var hole = Tinted(iron.sharedMaterial, "conveyorchestportal_hole", new Color(0.02f, 0.03f, 0.03f));
            // Glossiness is zeroed only where the shader has that property.
            if (hole.HasProperty("_Glossiness")) hole.SetFloat("_Glossiness", 0f);

            var portal = PieceBuilder.New("piece_conveyorchestportal", Label, "A small wood portal for the side of a chest or a link. Portals with the same id share items.");
            var prefab = portal.PiecePrefab;
            var holder = prefab.transform;
            var parts = PieceBuilder.Strip(prefab);
            prefab.GetComponent<WearNTear>().m_noSupportWear = false; // sits on a chest and a wall, and nothing supports either

            // The piece's box in root space, sized around the frame and its backing.
            PieceBuilder.SetBox(parts, new Vector3(0, -0.03f, 0.105f), Quaternion.identity, new Vector3(0.56f, 0.52f, 0.21f));

            // A rig under the root, and a seat inside it that Fit() moves and tilts onto the host.
            var rig = new GameObject("ChestPortal").transform;
            rig.SetParent(holder, false);
            var seat = new GameObject("seat").transform;
            seat.SetParent(rig, false);
            // The look component sits on the prefab root, while the seat it moves is two levels
            // down under the rig.
            var look = prefab.AddComponent<ChestPortalLook>();
            look.Seat = seat; look.Cube = cube; look.Iron = black;

            var model = new GameObject("portal").transform;
            model.SetParent(seat, false);
            // The model is scaled by the same K and Foot constants that ChestPortalLook uses, so
            // its straps and this model line up.
            model.localScale = Vector3.one * ChestPortalLook.K;
            model.localPosition = new Vector3(0f, ChestPortalLook.Foot, 0.11200945f);
            var ring = PieceBuilder.Mesh(model, "frame", source.GetComponent<MeshFilter>().sharedMesh,
                source.GetComponent<MeshRenderer>().sharedMaterials);
            // The frame mesh is turned 180° about Y.
            ring.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // The swirl copy becomes Pop, which the look scales on a flash and spins around the
            // mouth.
            var popParent = Fx(fx, model);
            var suck = popParent.Find("Black_suck");
            if (suck) suck.localPosition = new Vector3(0f, 0f, -0.4f);
            // The backing is a thin eitr-mesh slab with the hole material, placed 0.003 past Back
            // along the seat's z.
            PieceBuilder.Box(seat, "backing", eitr.GetComponent<MeshFilter>().sharedMesh,
                new[] { hole }, new Vector3(0f, 0f, ChestPortalLook.Back + 0.003f), new Vector3(0.3f, 0.3f, 0.006f));

            look.Pop = popParent;
            look.Mouth = new GameObject("mouth").transform;
            look.Mouth.SetParent(model, false);
            // Items enter and leave at model height 1.37, and the glow sits 1.2 forward of the
            // same point.
            look.Mouth.localPosition = new Vector3(0f, 1.37f, 0f);

            var onLight = new GameObject("glow").AddComponent<Light>();
            onLight.transform.SetParent(model, false);
            onLight.transform.localPosition = new Vector3(0f, 1.37f, 1.2f); // in front of the mouth
            onLight.type = LightType.Point; onLight.color = new Color(1f, 0.45f, 0.10f);
            onLight.range = 1.8f; onLight.intensity = 1.6f; onLight.shadows = LightShadows.None;
            // GlowBase keeps 1.6, so the look's pulse and flash stay relative to the starting
            // intensity.
            look.Glow = onLight; look.GlowBase = onLight.intensity;
            // The iron clamps holding the frame, one on each side.
            Clamp(seat, cube, black, 180f, 0.012f, ChestPortalLook.Back); // left side
            Clamp(seat, cube, black, 0f, 0.012f, ChestPortalLook.Back);   // right side

            // The cradle under the frame.
            ChestPortalLook.Box(seat, "cradle", cube, black, new Vector3(0, ChestPortalLook.Foot - 0.01f, 0.1f), new Vector3(0.46f, 0.02f, 0.2f), Quaternion.identity);
            ChestPortalLook.Box(seat, "cradle", cube, black, new Vector3(0, ChestPortalLook.Foot + 0.005f, 0.2f), new Vector3(0.46f, 0.05f, 0.015f), Quaternion.identity);
            // Braces up the sides from below the cradle.
            foreach (var s in new[] { -1, 1 })
                ChestPortalLook.Bar(seat, "brace", cube, black, new Vector3(s * 0.2f, ChestPortalLook.Foot - 0.12f, 0.012f), new Vector3(s * 0.2f, ChestPortalLook.Foot - 0.02f, 0.18f), Vector3.right * s, 0.03f, 0.03f);

            portal.PiecePrefab.AddComponent<ChestPortal>();
            // The rig is passed along with the piece.
            PieceBuilder.Add(portal, rig);
        }

        private static MeshRenderer Renderer(string prefab, System.Func<MeshRenderer, bool> pick)
        {
            var source = PrefabManager.Instance.GetPrefab(prefab);
            // Returns null when the prefab is absent or no renderer matches, and inactive children
            // are searched too.
            return source == null ? null : source.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(pick);
        }

        private static Material Tinted(Material source, string name, Color color)
        {
            var tinted = new Material(source) { name = name };
            if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", color);
            return tinted;
        }

        // The wood portal's own swirl, without its sounds, billboards and flicker.
        private static Transform Fx(Transform source, Transform parent)
        {
            var copy = Object.Instantiate(source.gameObject, parent, false);
            // The copy is activated whatever state the source is in.
            copy.SetActive(true);
            // Components are matched by type name and removed immediately, so none of them remain
            // on the prefab being built.
            foreach (var fx in copy.GetComponentsInChildren<Component>(true))
                if (fx && new[] { "AudioSource", "Billboard", "LightFlicker", "LightLod", "EffectFade", "ZSFX" }.Contains(fx.GetType().Name))
                    Object.DestroyImmediate(fx);
            // Hierarchy scaling, and no trails: this is on a scaled-down holder and never sits still.
            foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Writes to particle modules go through to the system, so no assignment back is
                // needed.
                var main = particles.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                var trails = particles.trails;
                trails.enabled = false;
            }
            return copy.transform;
        }

        // One clamp at the given angle round the frame: a block from under to back, an arm
        // reaching out behind, a plate at its end and a bolt on the plate.
        private static void Clamp(Transform seat, Mesh cube, Material black, float angle, float under, float back)
        {
            // dir is a unit vector in the seat's XY plane: angle 0 gives +x and 180 gives -x.
            var dir = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), 0f);
            var turn = Quaternion.Euler(0f, 0f, angle);
            // The block spans z from under to back: with 0.012 and 0.06 it is centred at 0.036 and
            // 0.052 deep.
            ChestPortalLook.Box(seat, "clamp", cube, black, dir * 0.205f + new Vector3(0f, 0f, (under + back) / 2f), new Vector3(0.05f, 0.05f, back - under + 0.004f), turn);
            ChestPortalLook.Box(seat, "clamp", cube, black, dir * 0.228f + new Vector3(0f, 0f, back + 0.055f), new Vector3(0.02f, 0.045f, 0.12f), turn);
            ChestPortalLook.Box(seat, "clamp", cube, black, dir * 0.19f + new Vector3(0f, 0f, back + 0.108f), new Vector3(0.09f, 0.045f, 0.015f), turn);
            // The bolt gets an extra 45° about z, the same diamond turn as the strap bolts.
            ChestPortalLook.Box(seat, "bolt", cube, black, dir * 0.175f + new Vector3(0f, 0f, back + 0.12f), new Vector3(0.022f, 0.022f, 0.012f), turn * Quaternion.Euler(0f, 0f, 45f));
        }
    }
}
