// The equip bonus, the glow and its blade split, and the combat diagnostics (jobs 7, 8, 20).
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VorpalBlade;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test reads the player's armor, blocking, visuals and combat log. It relies on the
    /// default config values, so the expected numbers here, such as the 85.5 slash, change if those
    /// defaults change.
    /// </summary>
    public class EquipTests
    {
        // Each test starts in the one world, emptied.
        public EquipTests() => World.Fresh();

        /// <summary>
        /// Reads a private GameObject field of the player's VisEquipment through Harmony's
        /// Traverse. This gets the instance actually attached to the hand or back rather than the
        /// prefab. The field name must match VisEquipment's own exactly.
        /// </summary>
        private static GameObject Visual(string field) => Traverse.Create(World.Player.GetComponent<VisEquipment>()).Field<GameObject>(field).Value;

        /// <summary>
        /// Pairs the two values the equip bonus changes, so a single tuple comparison checks both
        /// at once.
        /// </summary>
        private static (float Armor, float Blocking) Bonus() =>
            (World.Player.GetBodyArmor(), World.Player.GetSkillLevel(Skills.SkillType.Blocking));

        [Fact]
        public void EquippedSwordAddsArmorAndBlockingByKindAndQuality()
        {
            // The baseline with nothing equipped is zero for both, and the final unequip must
            // bring them back to it.
            Assert.Equal((0f, 0f), Bonus());
            Inventory inventory = World.Player.GetInventory();
            // The third AddItem argument is the quality, so this equips one Vorpal at level 2.
            World.Player.EquipItem(inventory.AddItem("SwordVorpal", 1, 2, 0, 0L, "", false, false));
            // The precision of 3 digits absorbs float rounding in the scaled bonus.
            Assert.Equal(12.6f, Bonus().Armor, 3);
            Assert.Equal(13.5f, Bonus().Blocking, 3);
            // Armor above half the damage leaves damage² / (4 × armor): 20 slash against 12.6 leaves 7.9.
            Assert.Contains("Viking takes 7.9 damage", World.Run("spawn Greyling", "hit"));
            // A Freyr's given with no serial reverts at the next periodic check, so no game time passes before its bonus is read.
            World.Player.EquipItem(inventory.AddItem("SwordFreyrsVorpal", 1, 4, 0, 0L, "", false, false));
            // Equipping the Freyr's takes the Vorpal's hand slot, so the expected pair is the
            // Freyr's level-4 bonus alone.
            Assert.Equal((23.4f, 22.5f), Bonus());
            // Unequipping must drop both values back to zero, showing that the bonus leaves with
            // the sword.
            World.Player.UnequipItem(World.Item("SwordFreyrsVorpal"));
            Assert.Equal((0f, 0f), Bonus());
        }

        [Fact]
        public void BladeInHandGlowsWithALightAndNotOnTheBack()
        {
            World.Run("vorpal_give 1", "equip SwordVorpal");
            GameObject hand = Visual("m_rightItemInstance");
            Material[] materials = hand.GetComponentInChildren<MeshRenderer>().materials;
            // Material 1 is the blade submesh made by the split, so only it glows, at the
            // configured GlowColor times 3. Material 0 keeps no emission.
            Assert.Equal(Plugin.GlowColor.Value * 3f, materials[1].GetColor("_EmissionColor"));
            Assert.Equal(Color.black, materials[0].GetColor("_EmissionColor"));
            // The light is a child named VorpalLight on the hand instance.
            Light light = hand.transform.Find("VorpalLight").GetComponent<Light>();
            Assert.Equal((LightType.Point, 3.5f, 1.2f), (light.type, light.range, light.intensity));
            Assert.Contains("glow=True", World.Run("vorpal_status"));

            // Unequipping moves the sword to the back slot. The instance there must have neither
            // the light nor an emissive blade, so the glow belongs only to the sword in hand.
            World.Run("unequip SwordVorpal");
            GameObject back = Visual("m_rightBackItemInstance");
            Assert.Equal("SwordVorpal", back.name);
            Assert.Null(back.transform.Find("VorpalLight"));
            Assert.Equal(Color.black, back.GetComponentInChildren<MeshRenderer>().materials[1].GetColor("_EmissionColor"));
        }

        [Fact]
        public void HitsBlocksAndDamageTakenAreLogged()
        {
            World.Run("vorpal_give 1", "equip SwordVorpal", "spawn Troll 1 2");
            // Finds the troll by its name token. Single fails if the spawn made none or more than
            // one.
            Character troll = Character.GetAllCharacters().Single(c => c.m_name == "$enemy_troll");
            // One attack by the player, then a hit the player blocks, then an unblocked hit, all
            // captured as one output.
            string output = World.Run("attack", "hit block", "hit");
            // The total of 112.5 is slash 85.5 plus spirit 27, and it is exactly what the troll
            // loses from its 1000 health.
            Assert.Contains("HIT $enemy_troll (lvl 1): slash 85.5, spirit 27, total 112.5", output);
            Assert.Contains("APPLIED to $enemy_troll: 112.5", output);
            Assert.Equal(1000f - 112.5f, troll.GetHealth());
            Assert.Contains("BLOCK vs $enemy_troll: blocked=True, blockable before 60, after 3.6", output);
            Assert.Contains("TOOK 52.8 from $enemy_troll (modifier Normal), armor 7.2", output);
        }

        /// <summary>
        /// Builds a mesh of thin boxes along y. Each box is given by its half width in x and its y
        /// range From to To, and all are 0.02 deep in z.
        /// </summary>
        private static Mesh Boxes(params (float HalfWidth, float From, float To)[] boxes)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var box in boxes)
            {
                // b is this box's first vertex index, so its triangles point past the vertices of
                // earlier boxes.
                int b = vertices.Count;
                // The bits of i pick the corner: bit 0 chooses minus or plus x, bit 1 From or To,
                // bit 2 back or front. For example, i = 3 gives (+HalfWidth, To, -0.01).
                for (int i = 0; i < 8; i++)
                    vertices.Add(new Vector3((i & 1) == 0 ? -box.HalfWidth : box.HalfWidth, (i & 2) == 0 ? box.From : box.To, (i & 4) == 0 ? -0.01f : 0.01f));
                // Twelve triangles per box, two for each face, as indices relative to b.
                triangles.AddRange(new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 }.Select(t => b + t));
            }
            var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Hosts the mesh on a GameObject with a renderer, runs BladeSplit.Prepare and returns
        /// whatever mesh the filter then holds.
        /// </summary>
        private static Mesh Split(Mesh mesh)
        {
            var go = new GameObject("sword");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature"));
            BladeSplit.Prepare(go);
            return go.GetComponent<MeshFilter>().sharedMesh;
        }

        // The cut lies past the guard on the blade's side, whichever end the blade is on.
        [Fact]
        public void BladeSplitCutsPastTheGuardOnTheBladeSide()
        {
            // A narrow blade from 0 to 0.97, a wide guard from 0.97 to 1 and a thin grip up to
            // 1.2.
            Mesh split = Split(Boxes((0.04f, 0f, 0.97f), (0.15f, 0.97f, 1f), (0.02f, 1f, 1.2f)));
            Assert.Equal(2, split.subMeshCount);
            Vector3[] v = split.vertices;
            // Submesh 1, the glowing part, may use only vertices at or below the guard's lower
            // edge.
            Assert.All(split.GetTriangles(1), i => Assert.True(v[i].y <= 0.97f));
            // Of the 36 triangles the three boxes make, 26 stay in submesh 0.
            Assert.Equal(26, split.GetTriangles(0).Length / 3);

            Mesh unreadable = Boxes((0.04f, 0f, 0.97f), (0.15f, 0.97f, 1f));
            // A non-readable mesh's vertices cannot be read on the CPU. Prepare must leave it
            // untouched, and Assert.Same checks that the very same mesh comes back.
            unreadable.isReadable = false;
            Assert.Same(unreadable, Split(unreadable));
        }
    }
}
