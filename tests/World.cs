/*
 * Starts the game once per test run the way the host does, then gives tests helpers that restart
 * the world with new traders and cores, count and give surtling cores, right-click the compass and
 * capture what the code writes to the console. All tests share the one Player and Terminal it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TraderCompass;
using UnityEngine;
using Xunit;

// Состояние игры статическое, патчи Harmony — на весь процесс: тесты идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TraderCompass.Tests
{
    /// <summary>
    /// Мир, поднятый один раз на прогон, как это делает хост: Jötunn, плагин, мир с игроком в 0,0.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// The one player every test acts on, created with one compass in the inventory.
        /// </summary>
        public static readonly Player Player;
        public static readonly Terminal Console;
        /// <summary>
        /// Console output from loading Jötunn and the plugin and starting the first world.
        /// </summary>
        public static readonly string LoadLog;

        static World()
        {
            // Set inside the captured lambda and copied to the field afterwards, because a lambda
            // cannot assign a static readonly field.
            Player player = null;
            LoadLog = Capture(() =>
            {
                var manager = new GameObject("BepInEx_Manager");
                manager.AddComponent<Jotunn.Main>();
                manager.AddComponent<TraderCompassPlugin>();
                player = Game.StartWorld(new List<(Vector3, bool)>(), Vector3.zero,
                    new Dictionary<string, int> { [TraderCompassPlugin.ItemPrefabName] = 1 });
            });
            Player = player;
            Console = new GameObject("Console").AddComponent<Terminal>();
        }

        // Новый старт мира с этими торговцами (кэши плагина сбрасываются) и ядрами; кулдаун уже прошёл
        public static void Restart(int cores, params (Vector3 position, bool placed)[] traders)
        {
            // 1000 s is far more than the 600 s cooldown and the 5 s request interval the tests
            // rely on.
            Time.time += 1000f;
            Game.SetTraders(traders);
            Capture(Game.instance.Start);
            // All cores are removed before the new count is given, so Cores() equals the argument
            // afterwards.
            Player.GetInventory().GetAllItems().RemoveAll(item => item.m_dropPrefab.name == "SurtlingCore");
            GiveCores(cores);
        }

        public static void GiveCores(int cores)
        {
            // Zero or negative counts add nothing.
            if (cores > 0)
            {
                Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SurtlingCore"), cores);
            }
        }

        public static int Cores()
        {
            int count = 0;
            // Adds up the stacks of every surtling core entry, however many entries there are.
            Player.GetInventory().GetAllItems().ForEach(item => count += item.m_dropPrefab.name == "SurtlingCore" ? item.m_stack : 0);
            return count;
        }

        // ПКМ по компасу
        public static string Use()
        {
            // Finds the compass by its shared display name.
            ItemDrop.ItemData compass = Player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == "Компас");
            return Capture(() => Player.UseItem(Player.GetInventory(), compass, false));
        }

        public static string Capture(Action action)
        {
            // Console.Out is swapped for a StringWriter and restored in finally, so output is
            // captured and the previous writer comes back even when the action throws; the
            // exception still propagates.
            TextWriter previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return output.ToString();
        }
    }
}
