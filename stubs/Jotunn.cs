// Заглушка библиотеки Jötunn: клон ванильного префаба, настройки предмета и его регистрация в игре.
// Как и библиотека, Main при загрузке цепляется к игре через Harmony: после ZNetScene.Awake
// сообщает о готовых ванильных префабах и добавляет префабы предметов в ZNetScene,
// после ObjectDB.Awake — в ObjectDB.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix(ZNetScene __instance)
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                __instance.m_prefabs.Add(item.ItemPrefab);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        private static void Postfix(ObjectDB __instance)
        {
            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                __instance.m_items.Add(item.ItemPrefab);
            }
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>
    /// Настройки предмета; незаданные не меняют клон.
    /// </summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;

        internal void Apply(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_name = Name ?? shared.m_name;
            shared.m_description = Description ?? shared.m_description;
            shared.m_icons = Icons ?? shared.m_icons;
            shared.m_weight = Weight >= 0f ? Weight : shared.m_weight;
            shared.m_maxStackSize = StackSize > 0 ? StackSize : shared.m_maxStackSize;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // fixReference подменяет заглушки-ссылки на ванильные объекты; у клона их нет
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig config)
        {
            ItemPrefab = itemPrefab;
            config.Apply(itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared);
        }

        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // Копия ванильного префаба под новым именем; нет такого префаба — null
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ZNetScene.instance.GetPrefab(baseName);
            if (original == null)
            {
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(original);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        /// <summary>
        /// Every item is accepted and true is returned, duplicates included, while Jötunn's
        /// ItemManager refuses an item it already holds and returns false.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            return true;
        }
    }
}
