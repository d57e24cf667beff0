/*
 * Harmony patches and helpers that make the mod's swords forge from a chosen blade and glow in
 * hand. ForgeConsumePatch intercepts a single-item removal by name while a forge is pending and
 * removes the specific blade held in Forging.PendingSource instead. BladeSplit copies a sword
 * prefab's mesh into two submeshes, the guard and hilt and the blade, and tags the renderer with
 * BladeSubmesh. Glow.Apply reads that tag to set emission on the blade submesh only, adds a point
 * light, and marks the instance with GlowMarker so the work is done once. AttachItemPatch calls
 * Glow.Apply when VisEquipment attaches a recognised hash in hand; the icon helpers load or
 * recolour a sprite and return null on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.Rendering;

namespace VorpalBlade
{
    /// <summary>
    /// While a forge is pending, removing one item of the source blade's name consumes the chosen
    /// source blade itself.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        typeof(string), typeof(int), typeof(int), typeof(bool))]
    internal static class ForgeConsumePatch
    {
        /// <summary>
        /// Returning true runs the stock RemoveItem. Returning false skips it, after the chosen
        /// blade has already been removed here.
        /// </summary>
        private static bool Prefix(Inventory __instance, string name, int amount)
        {
            var source = Forging.PendingSource;
            // Only one single-item removal per forge is redirected; SourceConsumed makes later
            // removals of the same name fall through to the stock code.
            if (source == null || Forging.SourceConsumed || amount != 1) return true;
            if (source.m_shared.m_name != name) return true;

            var player = Player.m_localPlayer;
            // Limited to the local player's own inventory, so removals from any other inventory
            // use the stock logic.
            if (player == null || player.GetInventory() != __instance) return true;
            if (!__instance.ContainsItem(source)) return true;

            if (source.m_equipped) player.UnequipItem(source, false);
            // This uses the RemoveItem(ItemData) overload, not the string overload patched here,
            // so it removes that exact instance.
            __instance.RemoveItem(source);
            Forging.SourceConsumed = true;
            Diag.Log($"Forge: consumed the chosen {source.m_dropPrefab?.name} L{source.m_quality}");
            return false;
        }
    }

    internal static class Glow
    {
        /// <summary>
        /// Set after the first Apply finishes its renderer pass, so material details are logged for
        /// the first glowing instance only.
        /// </summary>
        private static bool _loggedMaterials;

        /// <summary>
        /// Emission on the instance's materials plus a gem-coloured point light.
        /// </summary>
        internal static void Apply(GameObject instance, Color color)
        {
            // GlowMarker makes Apply run once per instance; a later call adds no second light and
            // does not change the emission again.
            if (instance == null || instance.GetComponent<GlowMarker>() != null) return;
            instance.AddComponent<GlowMarker>();

            // Every channel, alpha included, is scaled; for example, an intensity of 2 turns (1,
            // 0.5, 0, 1) into (2, 1, 0, 2), an HDR emission above 1.
            var emission = color * Plugin.GlowIntensity.Value;
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Unity's Renderer.materials returns per-renderer material copies, so the edits
                // stay on this instance; the array is assigned back after the loop.
                var materials = r.materials;
                var split = r.GetComponent<BladeSubmesh>();
                for (var i = 0; i < materials.Length; i++)
                {
                    // Submesh blade renderers: only the blade submesh; the hilt keeps
                    // the source material.
                    if (split != null && i != split.Index) continue;
                    var m = materials[i];
                    if (!_loggedMaterials)
                        Plugin.Log.LogInfo($"Vorpal renderer '{r.name}' material '{m.name}' " +
                            $"shader '{m.shader.name}' hasEmission={m.HasProperty("_EmissionColor")}");
                    // Shaders without an emission colour property are left unchanged.
                    if (!m.HasProperty("_EmissionColor")) continue;
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", emission);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                r.materials = materials;
            }
            _loggedMaterials = true;

            var lightObj = new GameObject("VorpalLight");
            lightObj.transform.SetParent(instance.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0f, 0.6f);
            var light = lightObj.AddComponent<Light>();
            light.type = UnityEngine.LightType.Point;
            light.color = color;
            light.range = Plugin.LightRange.Value;
            light.intensity = Plugin.LightIntensity.Value;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Returns true with the base glow colour for the two main hashes, and true with the gem's
        /// own colour for a gem variant. For any other hash it returns false, and color still holds
        /// the base colour.
        /// </summary>
        internal static bool ColorForHash(int hash, out Color color)
        {
            color = Plugin.GlowColor.Value;
            if (hash == Plugin.VorpalHash || hash == Plugin.FreyrHash) return true;
            foreach (var gem in Variants.Gems)
                if (hash == gem.Hash) { color = gem.GlowColor.Value; return true; }
            return false;
        }

        internal static Sprite LoadEmbeddedIcon(string name = "icon_item")
        {
            try
            {
                // The resource name is the namespace prefix plus the name: the default "icon_item"
                // looks up "VorpalBlade.icon_item.png".
                using var stream = typeof(Glow).Assembly.GetManifestResourceStream($"VorpalBlade.{name}.png");
                if (stream == null) { Plugin.Log.LogWarning("Embedded icon not found, falling back to tinted silver sword icon."); return null; }
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
                // own dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Modern Unity splits PNG decoding into the UnityEngine.ImageConversionModule
                // assembly; reflect it so the assembly reference stays the stock Unity modules.
                var loadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                // A null method means the module is absent and a false return means decoding
                // failed; either way the method returns null.
                if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, bytes }))
                {
                    Plugin.Log.LogWarning("ImageConversion.LoadImage unavailable or failed; using tinted silver sword icon.");
                    return null;
                }
                tex.name = "FreyrsVorpalSwordIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                Diag.Log($"Loaded embedded icon {tex.width}x{tex.height}");
                // The sprite covers the whole decoded texture, with a centred pivot and 100 pixels
                // per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Embedded icon failed to load: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the sprite's pixels through a temporary RenderTexture, so the source texture does
        /// not need to be CPU-readable, then blends each pixel toward the tint.
        /// </summary>
        internal static Sprite TintIcon(Sprite src, Color tint)
        {
            if (src == null) return null;
            RenderTexture tmp = null;
            // The active RenderTexture is saved so that finally can restore it whether the copy
            // succeeds or throws.
            var previous = RenderTexture.active;
            try
            {
                var texture = src.texture;
                var r = src.textureRect;
                tmp = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(texture, tmp);
                RenderTexture.active = tmp;
                var w = (int)r.width;
                var h = (int)r.height;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // The sprite's textureRect is read, so a sprite packed in an atlas yields only its
                // own pixels; the new sprite spans the whole copy.
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                var pixels = copy.GetPixels();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var px = pixels[i];
                    // Luminance-weighted recolour keeps the blade's shading: dark parts go dark,
                    // lit parts go bright gem colour.
                    var lum = px.r * 0.30f + px.g * 0.59f + px.b * 0.11f;
                    // Worked example: a grey pixel (0.5, 0.5, 0.5) tinted red (1, 0, 0) gives lum
                    // 0.5 and tinted (0.65, 0, 0). Lerping by 0.65 then gives about (0.5975,
                    // 0.175, 0.175).
                    var tinted = new Color(tint.r * lum * 1.3f, tint.g * lum * 1.3f, tint.b * lum * 1.3f, px.a);
                    pixels[i] = Color.Lerp(px, tinted, 0.65f);
                    pixels[i].a = px.a;
                }
                copy.SetPixels(pixels);
                copy.Apply();
                copy.name = "VorpalBladeIcon";
                return Sprite.Create(copy, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icon tint failed, using the silver sword icon: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                // The temporary texture goes back to Unity's pool on success and on failure.
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }
    }

    internal class GlowMarker : MonoBehaviour { }

    /// <summary>Marks the blade submesh of a split prefab; glow applies to it alone.</summary>
    internal class BladeSubmesh : MonoBehaviour { public int Index = 1; }

    /// <summary>
    /// Splits a sword prefab's mesh along its long axis and glows ONLY the blade: two submeshes
    /// in a copy of the mesh, the same material on both, and a component marking the blade submesh.
    /// Any failure leaves the whole sword glowing rather than breaking the prefab.
    /// </summary>
    internal static class BladeSplit
    {
        /// <summary>
        /// Cache for one source mesh. Prefabs sharing that mesh reuse a single split copy; a null
        /// _split beside a cached source records that it could not be split. A different source
        /// mesh replaces the cache.
        /// </summary>
        private static Mesh _split;
        private static Mesh _source;
        private const string SplitSuffix = "_VorpalBladeSplit";

        internal static void Prepare(GameObject prefab)
        {
            try
            {
                // Picks the first child MeshFilter that has both a mesh and a MeshRenderer; any
                // other meshes on the prefab are left whole.
                var filter = prefab.GetComponentsInChildren<MeshFilter>(true)
                    .FirstOrDefault(m => m.sharedMesh != null && m.GetComponent<MeshRenderer>() != null);
                if (filter == null)
                {
                    Diag.Log($"Blade split {prefab.name}: no sword mesh found - whole sword glows");
                    return;
                }
                var renderer = filter.GetComponent<MeshRenderer>();
                var source = filter.sharedMesh;
                // The suffix on the mesh name makes Prepare a no-op on a prefab that has already
                // been split.
                if (source.name.EndsWith(SplitSuffix)) return;     // already split

                if (_source != source)
                {
                    _source = source;
                    _split = null;
                    // Build needs the vertex and triangle arrays, so the mesh must be readable. A
                    // mesh that already has several submeshes is left whole.
                    if (!source.isReadable)
                        Diag.Log($"Blade split: mesh '{source.name}' is not readable - whole sword glows");
                    else if (source.subMeshCount != 1)
                        Diag.Log($"Blade split: mesh '{source.name}' already has {source.subMeshCount} submeshes - whole sword glows");
                    else _split = Build(source);
                }
                if (_split == null) return;

                filter.sharedMesh = _split;
                var mat = renderer.sharedMaterial;
                // The same material goes in both slots, so the sword looks the same until
                // Glow.Apply lights slot 1 only.
                renderer.sharedMaterials = new[] { mat, mat };
                if (filter.GetComponent<BladeSubmesh>() == null)
                    filter.gameObject.AddComponent<BladeSubmesh>().Index = 1;
                Diag.Log($"Blade split {prefab.name}: '{filter.name}' glows on the blade only");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Vorpal] Blade split {prefab.name} failed (whole sword glows): {e.Message}");
            }
        }

        private static Mesh Build(Mesh mesh)
        {
            var verts = mesh.vertices;
            var tris = mesh.triangles;          // flat indices into verts
            var b = mesh.bounds;
            // The axis the sword is long along.
            var axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : b.size.y >= b.size.z ? 1 : 2;
            var min = b.min[axis];
            var span = b.size[axis];

            // 50 slices along the long axis; the guard is the widest slice.
            var lo = new Vector3[50];
            var hi = new Vector3[50];
            var has = new bool[50];
            foreach (var v in verts)
            {
                // Maps position along the axis to a slice 0..49: with span 2, a vertex 0.5 above
                // min gives 12.5, so slice 12; the vertex at max gives 50, clamped to 49.
                var s = Mathf.Clamp((int)((v[axis] - min) / span * 50), 0, 49);
                if (!has[s]) { lo[s] = hi[s] = v; has[s] = true; }
                else { lo[s] = Vector3.Min(lo[s], v); hi[s] = Vector3.Max(hi[s], v); }
            }
            float Cross(int i)     // largest extent of the slice perpendicular to the long axis
            {
                // Empty slices measure 0, so they are never chosen as the guard and they stop the
                // walk below.
                if (!has[i]) return 0f;
                var d = hi[i] - lo[i];
                d[axis] = 0f;
                return Mathf.Max(d.x, Mathf.Max(d.y, d.z));
            }
            // OrderByDescending is stable, so when widths tie the lowest slice index becomes the
            // guard.
            var guard = Enumerable.Range(0, 50).OrderByDescending(Cross).First();
            var blade = guard < 25;                         // blade lies on the + side
            var guardWidth = Cross(guard);
            var limit = guard + (blade ? 1 : -1);           // first slice past the guard...
            // The walk away from the guard stops at the first slice no wider than half the guard,
            // or at slice 0 or 49.
            while (limit > 0 && limit < 49 && Cross(limit) > guardWidth * 0.5f)
                limit += blade ? 1 : -1;                    // ...narrower than half the guard
            // On the + side the cut sits at the start of the limit slice; on the - side it sits at
            // its end. With min 0 and span 1, limit 12 on the + side cuts at 0.24, and limit 37 on
            // the - side cuts at 0.76.
            var cut = min + span * (blade ? limit : limit + 1) / 50f;

            var bladeTris = new List<int>();
            var restTris = new List<int>();
            // Each triangle goes whole into one submesh according to its centroid on the long
            // axis; vertices are shared by both submeshes, not duplicated.
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var centroid = (verts[tris[t]][axis] + verts[tris[t + 1]][axis] + verts[tris[t + 2]][axis]) / 3f;
                var onBlade = blade ? centroid >= cut : centroid <= cut;
                var bucket = onBlade ? bladeTris : restTris;
                bucket.Add(tris[t]); bucket.Add(tris[t + 1]); bucket.Add(tris[t + 2]);
            }
            Diag.Log($"Blade split: mesh '{mesh.name}' {verts.Length} verts, long axis {"xyz"[axis]} " +
                $"length {span:0.###}, guard at slice {guard}/50 (width {guardWidth:0.###}), " +
                $"blade on the {(blade ? "+" : "-")} side from {cut:0.###}: {bladeTris.Count / 3} blade / {restTris.Count / 3} other triangles");
            // If either side is empty, null is returned and Prepare caches it, so this mesh is not
            // tried again while it stays the cached source.
            if (bladeTris.Count == 0 || restTris.Count == 0) { Diag.Log("Blade split: nothing to split - whole sword glows"); return null; }

            // Instantiate copies the mesh, so the shared source mesh keeps its single submesh; the
            // copy keeps all vertex attributes.
            var copy = UnityEngine.Object.Instantiate(mesh);
            copy.name = mesh.name + SplitSuffix;
            // The count is raised to 2 before the triangles are assigned: submesh 0 holds the
            // guard and hilt, submesh 1 the blade.
            copy.subMeshCount = 2;
            copy.SetTriangles(restTris, 0);
            copy.SetTriangles(bladeTris, 1);
            return copy;
        }
    }

    /// <summary>Glows our swords when VisEquipment attaches them in hand.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    internal static class AttachItemPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after other postfixes on AttachItem.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GameObject __result, int itemHash, bool backAttach)
        {
            // Items with no recognised hash return here before anything is logged.
            if (!Glow.ColorForHash(itemHash, out var color)) return;
            Diag.Log($"AttachItem: {(backAttach ? "on BACK (no glow)" : "in HAND (glow)")}, " +
                $"instance {(__result != null ? __result.name : "null")}, " +
                $"joint {(__result != null && __result.transform.parent != null ? __result.transform.parent.name : "?")}");
            // Items attached on the back get no glow and no light, and neither does a null
            // instance.
            if (backAttach || __result == null) return;
            try
            {
                Glow.Apply(__result, color);
                // Looks up the child light that Glow.Apply names "VorpalLight", so its settings
                // can be logged.
                var l = __result.transform.Find("VorpalLight")?.GetComponent<Light>();
                Diag.Log("Glow applied: light " + (l != null ? $"range {l.range} intensity {l.intensity} color {l.color}" : "MISSING"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Glow failed: " + e.Message); }
        }
    }
}
