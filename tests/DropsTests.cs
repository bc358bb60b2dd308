/*
 * Checks that drops are multiplied per category when an event produces them, including the zero
 * multiplier, the per-event cap, the optional sources behind their own switches, and neutralising
 * the world resource rate. Every test works in one fake world: BuildWorld registers the item
 * prefabs in ObjectDB once, and EnterWorld registers a deer and a rock in ZNetScene. Calling
 * EnterWorld again counts as entering the world anew, which rewrites the generated listing and
 * starts a new stats session. The constructor sets the category multipliers: Madera 2, Piedras 0,
 * mob drops 3, Cosecha 4, Otros 2. Dispose restores the switches and the resource rate and
 * destroys the spawned drops, so amounts from one test do not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TALRONOR.Drops;
using TalronorHost;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using TALRONOR.Drops.Categories;
using TALRONOR.Drops.Scaling;

namespace TALRONOR.Tests
{
    public sealed class DropsTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        /// <summary>
        /// Static, so the world is built only by the first test instance; each test looks prefabs
        /// up here by name.
        /// </summary>
        static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();
        static readonly string CategoriesPath = Path.Combine(Paths.ConfigPath, DropsPlugin.OverrideFileName);
        static readonly string GeneratedPath = Path.Combine(Paths.ConfigPath, DropsPlugin.GeneratedFileName);

        public DropsTests()
        {
            GameHost.Server.MakeCurrent();
            if (s_items.Count == 0)
                BuildWorld();
            // These multipliers give the worked numbers below, such as 3 wood becoming 6 at Madera
            // x2.
            DropsPlugin.Madera.Value = 2f;
            DropsPlugin.Piedras.Value = 0f;
            DropsPlugin.DropsDeMobs.Value = 3f;
            DropsPlugin.Cosecha.Value = 4f;
            DropsPlugin.Otros.Value = 2f;
        }

        public void Dispose()
        {
            // Each delegate puts one switch back to the value the tests assume, because a test may
            // change any of them.
            foreach (ConfigEntryReset r in s_resets)
                r();
            Game.m_resourceRate = 1f;
            // Only spawned drops carry the "(Clone)" suffix; the prefabs in s_items must survive.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>(true).Where(d => d.name.EndsWith("(Clone)")))
                UnityEngine.Object.Destroy(d.gameObject);
        }

        delegate void ConfigEntryReset();
        static readonly ConfigEntryReset[] s_resets =
        {
            () => DropsPlugin.MaxUnitsPerEvent.Value = 40,
            () => DropsPlugin.IgnoreWorldResourceRate.Value = true,
            () => DropsPlugin.MultiplyChestLoot.Value = false,
            () => DropsPlugin.MultiplyLootSpawners.Value = false,
            () => DropsPlugin.MultiplyFishing.Value = false,
            () => DropsPlugin.MultiplyBeehiveAndSap.Value = false,
        };

        /// <summary>
        /// Every item stacks to 50 and gets the name "$item_" plus its lowercase name, as the
        /// generated listing shows.
        /// </summary>
        static GameObject Item(string name, ItemType type)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            s_items[name] = go;
            return go;
        }

        static DropTable Table(params (string item, int stack)[] drops)
        {
            // With m_oneOfEach and equal min and max stacks, each entry drops exactly the given
            // amount once, so results are deterministic.
            var table = new DropTable { m_oneOfEach = true };
            foreach (var (item, stack) in drops)
                table.m_drops.Add(new DropTable.DropData { m_item = s_items[item], m_stackMin = stack, m_stackMax = stack });
            return table;
        }

        static T Thing<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        // El catálogo y la escena de un mundo (entrada de las pruebas): ObjectDB y ZNetScene se activan ya rellenos.
        static void BuildWorld()
        {
            Item("Wood", ItemType.Material);
            Item("CopperOre", ItemType.Material);
            Item("Stone", ItemType.Material);
            Item("DeerHide", ItemType.Material);
            Item("TrophyDeer", ItemType.Trophy);
            Item("Raspberry", ItemType.Consumable);
            Item("Coal", ItemType.Material);
            Item("Honey", ItemType.Consumable);
            Item("Sludge", ItemType.Material);
            Item("Amber", ItemType.Misc);
            Item("FishRaw", ItemType.Fish);
            Item("CobaltOre", ItemType.Material);

            var db = new GameObject("ObjectDB");
            // Adding the component to an inactive object delays Unity's Awake until
            // SetActive(true), after m_items is assigned.
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items = s_items.Values.ToList();
            db.SetActive(true);
            EnterWorld();
        }

        static void EnterWorld()
        {
            // The deer and the rock are the drop sources that classification reads: Sludge is
            // known as a mob drop, and CobaltOre as something only rocks drop.
            var deer = Thing<CharacterDrop>("Deer");
            deer.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items["Sludge"] });
            var rock = Thing<MineRock>("Rock");
            rock.m_dropItems = Table(("CobaltOre", 1));
            var scene = new GameObject("ZNetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject> { deer.gameObject, rock.gameObject };
            scene.SetActive(true);
        }

        /// <summary>
        /// Sums stack sizes rather than counting objects, because one clone can hold a scaled
        /// stack.
        /// </summary>
        static int Count(string item) => UnityEngine.Object.FindObjectsOfType<ItemDrop>(true).Where(d => d.name == item + "(Clone)").Sum(d => d.m_itemData.m_stack);

        static int Tree(int wood)
        {
            var tree = Thing<TreeBase>("Beech");
            tree.m_dropWhenDestroyed = Table(("Wood", wood));
            // Measures the difference, so wood left by earlier trees in the same test is not
            // counted.
            int before = Count("Wood");
            tree.RPC_Damage(0L, new HitData(100f));
            return Count("Wood") - before;
        }

        [Fact]
        public void GatheringScalesByCategoryWithZeroAndCap()
        {
            // 3 wood at Madera x2 gives 6.
            Assert.Equal(6, Tree(3));

            var rock = Thing<MineRock5>("Rock");
            rock.m_dropItems = Table(("CopperOre", 2), ("Stone", 3));
            // Copper ore (Ores x1.5) turns 2 into 3, and stone under Piedras x0 drops nothing at
            // all.
            Assert.True(rock.DamageArea(0, new HitData(100f)));
            Assert.Equal(3, Count("CopperOre"));
            Assert.Equal(0, Count("Stone"));

            var deer = Thing<CharacterDrop>("Deer");
            deer.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items["DeerHide"], m_amountMin = 2, m_amountMax = 2 });
            deer.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items["TrophyDeer"] });
            // Hide 2 at x3 gives 6; the trophy is excluded and stays 1; the Sludge entry marked
            // m_dontScale stays 1.
            deer.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items["Sludge"], m_dontScale = true });
            deer.OnDeath();
            Assert.Equal(6, Count("DeerHide"));
            Assert.Equal(1, Count("TrophyDeer"));
            Assert.Equal(1, Count("Sludge"));

            var bush = Thing<Pickable>("RaspberryBush");
            bush.m_itemPrefab = s_items["Raspberry"];
            bush.RPC_Pick(0L, 0);
            Assert.Equal(4, Count("Raspberry"));
            // The picked amount is 4 at Cosecha x4, but the bush's own m_amount stays 1, so
            // scaling does not change the component.
            Assert.Equal(1, bush.m_amount);

            DropsPlugin.MaxUnitsPerEvent.Value = 5;
            DropsPlugin.Madera.Value = 10f;
            // 3 at x10 would be 30, but the cap of 5 limits it to 5.
            Assert.Equal(5, Tree(3));
            // A base of 7 already exceeds the cap of 5 and is left at 7, so the cap never cuts
            // below the unscaled amount.
            Assert.Equal(7, Tree(7));
        }

        [Fact]
        public void OptionalSourcesScaleOnlyWithTheirSwitch()
        {
            int Chest()
            {
                var chest = Thing<Container>("Chest");
                chest.m_defaultItems = Table(("Coal", 2));
                chest.AddDefaultItems();
                return chest.m_inventory.GetAllItems().Sum(i => i.m_stack);
            }
            int Spawner()
            {
                var spawner = Thing<LootSpawner>("Loot");
                spawner.m_items = Table(("Coal", 1));
                int before = Count("Coal");
                spawner.UpdateSpawner();
                return Count("Coal") - before;
            }
            Player fisher = Thing<Player>("Fisher");
            var fish = s_items["FishRaw"].AddComponent<Fish>();
            fish.m_extraDrops = Table(("Coal", 1));
            int Fishing()
            {
                fisher.m_inventory.m_inventory.Clear();
                Thing<FishingFloat>("Float").Catch(fish, fisher);
                // The caught fish itself stays at 1 in both runs; only the extra drops are scaled.
                Assert.Equal(1, fisher.m_inventory.GetAllItems().Where(i => i.m_shared.m_itemType == ItemType.Fish).Sum(i => i.m_stack));
                return fisher.m_inventory.GetAllItems().Where(i => i.m_dropPrefab == s_items["Coal"]).Sum(i => i.m_stack);
            }
            int Hive()
            {
                var hive = Thing<Beehive>("Beehive");
                hive.m_honeyItem = s_items["Honey"].GetComponent<ItemDrop>();
                hive.m_level = 3;
                int before = Count("Honey");
                hive.RPC_Extract(0L);
                return Count("Honey") - before;
            }

            // With every switch off, each source gives its base amount; honey equals the hive
            // level of 3.
            Assert.Equal((2, 1, 1, 3), (Chest(), Spawner(), Fishing(), Hive()));
            DropsPlugin.MultiplyChestLoot.Value = true;
            DropsPlugin.MultiplyLootSpawners.Value = true;
            DropsPlugin.MultiplyFishing.Value = true;
            DropsPlugin.MultiplyBeehiveAndSap.Value = true;
            // With the switches on, coal doubles in each source and honey goes from 3 to 12 at
            // Cosecha x4.
            Assert.Equal((4, 2, 2, 12), (Chest(), Spawner(), Fishing(), Hive()));
        }

        [Fact]
        public void WorldResourceRateIsNeutralisedInsideTheEvent()
        {
            DropsPlugin.Madera.Value = 1f;
            Game.m_resourceRate = 2f;
            // At Madera x1 and world rate 2, the tree still drops 3, because the rate is
            // neutralised during the event; the next line shows it is restored afterwards.
            Assert.Equal(3, Tree(3));
            Assert.Equal(2f, Game.m_resourceRate);
            DropsPlugin.IgnoreWorldResourceRate.Value = false;
            // With neutralising off, the world rate applies: 3 × 2 = 6.
            Assert.Equal(6, Tree(3));
        }

        [Fact]
        public void ClassificationByTableRulesSourcesAndFallback()
        {
            // Each reply has the form "prefab → category (source, xmultiplier)", where the source
            // is the default table, a rule, or a server override.
            string Class(string prefab) => GameHost.Run("talronor_drops_class " + prefab).Single();
            Assert.Equal("Wood → Madera (tabla por defecto, x2.00)", Class("Wood"));
            Assert.StartsWith("TrophyDeer → Excluido (regla", Class("TrophyDeer"));
            Assert.StartsWith("FishRaw → Excluido (regla", Class("FishRaw"));
            Assert.Equal("Raspberry → Cosecha (regla, x4.00)", Class("Raspberry"));
            Assert.Equal("Sludge → Drops de mobs (regla, x3.00)", Class("Sludge"));
            Assert.Equal("Amber → Otros (regla, x2.00)", Class("Amber"));
            Assert.Equal("SurtlingCore → Otros (regla, x2.00)", Class("SurtlingCore"));
            Assert.Equal("LeatherScraps → Drops de mobs (regla, x3.00)", Class("LeatherScraps"));
            Assert.Equal("CopperOre → Ores (tabla por defecto, x1.50)", Class("CopperOre"));
            Assert.Equal("IronScrap → Ores (tabla por defecto, x1.50)", Class("IronScrap"));
            // Fuera de la tabla: una mena que solo sueltan las rocas.
            Assert.Equal("CobaltOre → Mena (regla, x1.00)", Class("CobaltOre"));
            int mark = L.Mark;
            Assert.Equal("Chirimbolo → Otros (regla, x2.00)", Class("Chirimbolo"));
            // A name with no ItemDrop falls back to Otros and is logged at Info level.
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l == "[talronor.drops] Sin clasificar → Otros: Chirimbolo (sin ItemDrop)");
        }

        [Fact]
        public void CategoryFileIsCreatedReadWithWarningsAndApplied()
        {
            Assert.StartsWith("# talronor.drops: excepciones de categoría", File.ReadAllText(CategoriesPath));
            // Of these four lines, only Amber and Honey are accepted: the category name is matched
            // without regard to case and a trailing "#" comment is allowed. The line without "="
            // and the unknown category each produce one warning.
            File.WriteAllText(CategoriesPath, "Amber = Piedras\nsin igual\nCoal = Nada\nHoney = cosecha   # de los panales\n");
            int mark = L.Mark;
            Assert.Equal("talronor.drops: excepciones recargadas (2)", GameHost.Run("talronor_drops_reload").Single());
            var warnings = L.LogsSince(mark, LogLevel.Warning);
            Assert.Equal(2, warnings.Count);
            Assert.All(warnings, w => Assert.StartsWith("talronor.drops: talronor.drops.categories.txt: línea ", w));
            // The override wins over the rule, and Piedras carries the x0 multiplier.
            Assert.Equal("Amber → Piedras (override del servidor, x0.00)", GameHost.Run("talronor_drops_class Amber").Single());
            // An empty file removes every override, so Amber goes back to its rule.
            File.WriteAllText(CategoriesPath, "");
            GameHost.Run("talronor_drops_reload");
            Assert.Equal("Amber → Otros (regla, x2.00)", GameHost.Run("talronor_drops_class Amber").Single());
        }

        [Fact]
        public void GeneratedListingOnWorldEntryAndDump()
        {
            File.Delete(GeneratedPath);
            // Entering the world rewrites the deleted listing; each line records the name, type,
            // stack size and what decided the category.
            EnterWorld();
            string[] lines = File.ReadAllLines(GeneratedPath);
            Assert.Contains("Wood = Madera   # $item_wood, Material, x50, tabla", lines);
            Assert.Contains("Sludge = Drops de mobs   # $item_sludge, Material, x50, origen:Drops de mobs", lines);
            File.Delete(GeneratedPath);
            Assert.Equal("talronor.drops: escrito " + GeneratedPath, GameHost.Run("talronor_drops_dump").Single());
            Assert.Contains("Amber = Otros   # $item_amber, Misc, x50, fallback", File.ReadAllLines(GeneratedPath));
        }

        [Fact]
        public void StatsCountThisSessionsEvents()
        {
            EnterWorld();
            // Entering the world starts a new session, so no events are counted yet.
            Assert.Equal("(sin eventos de drop escalados todavía)", GameHost.Run("talronor_drops_stats").Last());
            Tree(3);
            Tree(2);
            var lines = GameHost.Run("talronor_drops_stats");
            Assert.Equal("talronor.drops 0.1.2 | activo=True | config lista=True | Recursos mundo=1", lines[0]);
            // Two trees, 3 + 2 = 5 base wood, become 10 at x2.
            Assert.Equal("Madera: 2 eventos, 5 → 10 unidades (x2.00)", lines.Last());
        }
    
        [Fact]
        public void CategoryFileRoundTripAndScopesNest()
        {
            var warnings = new List<string>();
            // Keys are stored in upper case; the "=Otros" line has no key and is the single
            // warning.
            var map = CategoryFile.Parse("# c\n\nwood = Drops de mobs\nX = excluido\n=Otros\n", warnings);
            Assert.Single(warnings);
            Assert.Equal(DropCategory.DropsDeMobs, map["WOOD"]);
            string normal = CategoryFile.Normalize(map);
            // Normalize writes text that parses back to the same map.
            Assert.Equal(map, CategoryFile.Parse(normal, null));
            Assert.Equal("", CategoryFile.Normalize(new Dictionary<string, DropCategory>()));
            Assert.Empty(CategoryFile.Parse(null, null));
            // The template adds no entries and no warning, so the warning count stays at one.
            Assert.Empty(CategoryFile.Parse(CategoryFile.Template(), warnings));
            Assert.Single(warnings);

            Game.m_resourceRate = 3f;
            // Calling Exit when no scope is open does not throw here.
            DropScope.Exit();
            // The outer scope asks for the world rate to be neutralised, so it reads 1 while any
            // scope is open.
            DropScope.Enter(DropSource.TreeBase, true);
            DropScope.Enter(DropSource.Container, false);
            Assert.Equal(DropSource.Container, DropScope.Current);
            Assert.Equal(1f, Game.m_resourceRate);
            DropScope.Exit();
            DropScope.Exit();
            Assert.Equal(DropSource.None, DropScope.Current);
            // Leaving both scopes returns Current to None and restores the world rate of 3.
            Assert.Equal(3f, Game.m_resourceRate);
        }
    }
}
