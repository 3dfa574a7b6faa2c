/*
 * Drives the plugin end to end through the shared World: each test starts from the world World set
 * up once, often calls World.Restart to replace traders and surtling cores, then reads inventory,
 * recipes, chest drop tables and captured console output. Tests that change shared state, such as
 * the local player or the inventory, put it back before asserting, so later tests see the same
 * world.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TraderCompass.Tests
{
    // По одному тесту на работу плагина, через игру так, как её ведёт хост
    public class JobTests
    {
        [Fact]
        public void LoadRegistersTheCompassItemInTheGame()
        {
            Assert.Contains("TraderCompass 1.21.1 загружен (Jötunn)", World.LoadLog);
            GameObject prefab = ZNetScene.instance.GetPrefab("Compass_Trader");
            // The scene and the item database must hand back the same prefab object, not two
            // copies.
            Assert.Same(prefab, ObjectDB.instance.GetItemPrefab("Compass_Trader"));
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(("Компас", 0.5f, 1), (shared.m_name, shared.m_weight, shared.m_maxStackSize));
            Assert.NotNull(shared.m_icons[0].texture);
            // The source Crystal keeps its own shared name, so building the compass did not rename
            // the item it was made from.
            Assert.Equal("$item_crystal", ObjectDB.instance.GetItemPrefab("Crystal").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void WithoutTheBundleTheCompassKeepsTheCrystalLook()
        {
            var clone = new GameObject("Compass_Trader");
            // A bare object, with no bundle in the resources, exercises the fallback path.
            string log = World.Capture(() => CompassModel.Apply(clone));
            Assert.Contains("compass_bundle не найден в ресурсах — ванильный вид", log);
            // Only the object's own Transform is present, so no model children were attached.
            Assert.Single(clone.GetComponentsInChildren<Transform>(true));
        }

        [Fact]
        public void WorldStartAddsTheRecipeAndTheChestLootOnce()
        {
            var dungeonChest = new GameObject("TreasureChest_dungeon");
            // A dungeon chest with one Amber entry of weight 48 is registered before the restart,
            // so the plugin finds it among the scene prefabs.
            dungeonChest.AddComponent<Container>().m_defaultItems.m_drops.Add(new DropTable.DropData
            {
                m_item = ObjectDB.instance.GetItemPrefab("Amber"),
                m_weight = 48f
            });
            ZNetScene.instance.m_prefabs.Add(dungeonChest);
            // Two restarts in a row check that the recipe and loot are added only once; Single
            // below fails if either start added a duplicate.
            World.Restart(0);
            World.Restart(0);

            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "Compass_Trader");
            Assert.Equal(("$piece_forge", 1), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
            Assert.Equal(new[] { "Bronze 4", "Silver 4", "Crystal 1", "SurtlingCore 1" },
                recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            // The weight is compared to four decimal places.
            Assert.Equal(1f, CompassDrop("TreasureChest_blackforest").m_weight, 4);
            DropTable.DropData dungeonDrop = CompassDrop("TreasureChest_dungeon");
            Assert.Equal((2f, 1, 1, true), (dungeonDrop.m_weight, dungeonDrop.m_stackMin, dungeonDrop.m_stackMax, dungeonDrop.m_dontScale));
            // Meadows chests must not get the compass.
            Assert.DoesNotContain(Drops("TreasureChest_meadows"), d => d.m_item.name == "Compass_Trader");
        }

        [Fact]
        public void RecipeIsGivenOnSpawnAndInTheCraftingPanel()
        {
            Assert.True(World.Player.IsRecipeKnown("Компас"));
            var other = new GameObject("Other").AddComponent<Player>();
            // A second player that goes through OnSpawned learns the recipe as well.
            other.OnSpawned();
            Assert.True(other.IsRecipeKnown("Компас"));

            var fresh = new GameObject("Fresh").AddComponent<Player>();
            // A player that never spawned is made the local player, so only the crafting panel can
            // teach it the recipe; World.Player is put back right after so later tests act on it.
            Player.m_localPlayer = fresh;
            string log = World.Capture(() => new GameObject("InventoryGui").AddComponent<InventoryGui>().UpdateCraftingPanel());
            Player.m_localPlayer = World.Player;
            Assert.True(fresh.IsRecipeKnown("Компас"));
            Assert.Contains("компас в доступных: True из 1, предмет в БД: True, рецепт изучен: True", log);
        }

        [Fact]
        public void UseSpendsACoreAndPointsToTheTrader()
        {
            // A trader at (1000, 0, 1000) is about 1414 m away (1000·√2) and to the north-east,
            // which the message shows as СВ.
            World.Restart(1, (new Vector3(1000f, 0f, 1000f), true));
            Assert.Contains("[TopLeft] Торговец: СВ (1414 м)", World.Use());
            Assert.Equal(0, World.Cores());
            // The look direction's x and z equal the trader's offset from the player at the
            // origin.
            Assert.Equal((1000f, 1000f), (World.Player.m_lookDir.x, World.Player.m_lookDir.z));
        }

        [Fact]
        public void ServerAnswersTheRequestAndTheNextUsePointsThere()
        {
            World.Restart(1);
            // With no trader known, the use fails before spending, so the core stays.
            Assert.Contains("Торговец пока не известен серверу", World.Use());
            Assert.Equal(1, World.Cores());

            World.Restart(1, (new Vector3(-100f, 0f, 0f), false), (new Vector3(0f, 0f, -3000f), true));
            // The request runs while the placed trader at (0, 0, −3000) is still listed; clearing
            // the location instances afterwards means the next use can only point 3000 m south
            // from the server's answer.
            ZRoutedRpc.instance.InvokeRoutedRPC("TraderCompass_RequestPos");
            ZoneSystem.instance.m_locationInstances.Clear();
            Assert.Contains("[TopLeft] Торговец: Ю (3000 м)", World.Use());
        }

        [Fact]
        public void ConsoleCommandUsesTheCompassFromTheInventory()
        {
            World.Restart(1, (new Vector3(0f, 0f, 100f), true));
            // The console command finds the compass in the inventory and spends the core just like
            // a right click.
            Assert.Contains("[TopLeft] Торговец: С (100 м)", World.Capture(() => World.Console.TryRunCommand("compass")));
            Assert.Equal(0, World.Cores());

            var compass = World.Player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == "Компас");
            // Taking the compass out of the item list shows the command's answer when none is
            // carried; it is added back for the later tests.
            World.Player.GetInventory().GetAllItems().Remove(compass);
            string answer = World.Capture(() => World.Console.TryRunCommand("compass"));
            World.Player.GetInventory().GetAllItems().Add(compass);
            Assert.Contains("Компаса нет в инвентаре", answer);
        }

        private static DropTable.DropData CompassDrop(string chest)
        {
            // Single fails if the chest holds zero compass entries or more than one.
            return Drops(chest).Single(d => d.m_item.name == "Compass_Trader");
        }

        private static System.Collections.Generic.List<DropTable.DropData> Drops(string chest)
        {
            // This is the live drop list of the chest prefab's container, so tests read exactly
            // what the plugin added.
            return ZNetScene.instance.GetPrefab(chest).GetComponent<Container>().m_defaultItems.m_drops;
        }
    }
}
