// Заглушка игры Valheim (её типы живут в глобальном пространстве имён): только то, что вызывает
// плагин или хост. Это не игра: нет сети, физики и интерфейса. Здесь есть ванильный контент,
// который называет плагин, и запуск мира (Game.StartWorld) в том порядке, что и в игре.
// Сообщения игроку и строки консоли печатаются в стандартный вывод.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    // Запуск мира; его дополняют плагины
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    /// <summary>
    /// Поднимает мир, как игра: ZNet (сервер) с ZRoutedRpc, ZNetScene и ObjectDB, ZoneSystem с
    /// локациями торговцев, Game.Start, затем локальный игрок загружается и появляется с инвентарём
    /// (имя префаба → количество).
    /// </summary>
    public static Player StartWorld(IEnumerable<(Vector3 position, bool placed)> traders, Vector3 playerPosition,
        IDictionary<string, int> inventory)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        SetTraders(traders);
        // Start is called by hand because the Unity stub never calls Start after AddComponent.
        main.AddComponent<Game>().Start();

        Player player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = playerPosition;
        Player.m_localPlayer = player;
        foreach (var item in inventory)
        {
            if (item.Value > 0)
            {
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item.Key), item.Value);
            }
        }
        player.Load();
        player.OnSpawned();
        return player;
    }

    // Локации торговцев в мире (в игре их расставляет генератор мира), по одной на зону 64 м
    public static void SetTraders(IEnumerable<(Vector3 position, bool placed)> traders)
    {
        ZoneSystem.instance.m_locationInstances.Clear();
        foreach (var trader in traders)
        {
            // Math.Round rounds a half to even, so x = 32 gives 0.5 and zone 0, while the game
            // puts x = 32 in zone floor((32 + 32) / 64) = 1. A later trader in the same zone
            // replaces an earlier one.
            var zone = new Vector2i((int)Math.Round(trader.position.x / 64f), (int)Math.Round(trader.position.z / 64f));
            ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance
            {
                m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Vendor_BlackForest" },
                m_position = trader.position,
                m_placed = trader.placed
            };
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    // Одиночная игра или игра с хостом: этот пир — сервер
    public bool IsServer()
    {
        return true;
    }
}

/// <summary>
/// Вызовы между пирами. Здесь один пир, он же сервер: вызов доставляется обработчикам этой машины.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private const long LocalPeerId = 1;
    private readonly Dictionary<string, Delegate> _functions = new Dictionary<string, Delegate>();

    public void Register(string name, Action<long> f)
    {
        _functions[name] = f;
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        _functions[name] = f;
    }

    // Без адресата — серверу
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(LocalPeerId, methodName, parameters);
    }

    /// <summary>
    /// Whatever targetPeerID is, the handler on this machine runs at once with sender id 1, and a
    /// name with no handler is dropped. In the game, a call to another peer goes over the network.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (_functions.TryGetValue(methodName, out Delegate function))
        {
            var arguments = new object[parameters.Length + 1];
            arguments[0] = LocalPeerId;
            parameters.CopyTo(arguments, 1);
            function.DynamicInvoke(arguments);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(VanillaContent.Prefabs);
    }

    public GameObject GetPrefab(string name)
    {
        // The list is searched by name on every call, so prefabs appended after Awake are found.
        // The game looks names up in a table built in Awake.
        return m_prefabs.Find(prefab => prefab.name == name);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(VanillaContent.Prefabs.FindAll(prefab => prefab.GetComponent<ItemDrop>() != null));
    }

    public GameObject GetItemPrefab(string name)
    {
        // This is the same linear search over m_items, while the game uses a hash table built from
        // the list.
        return m_items.Find(item => item.name == name);
    }
}

/// <summary>
/// Ванильные префабы, которые называет плагин (в игре это ассеты).
/// </summary>
internal static class VanillaContent
{
    public static readonly List<GameObject> Prefabs = Create();

    private static List<GameObject> Create()
    {
        GameObject coins = Item("Coins", "$item_coins", 999);
        GameObject amber = Item("Amber", "$item_amber", 20);
        var forge = new GameObject("piece_forge");
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        return new List<GameObject>
        {
            Item("Crystal", "$item_crystal", 50), Item("Bronze", "$item_bronze", 50), Item("Silver", "$item_silver", 50),
            Item("SurtlingCore", "$item_surtlingcore", 20), coins, amber, forge,
            Chest("TreasureChest_blackforest", (coins, 18f), (amber, 6f)),
            Chest("TreasureChest_meadows", (coins, 1f))
        };
    }

    private static GameObject Item(string prefabName, string sharedName, int maxStackSize)
    {
        var prefab = new GameObject(prefabName);
        ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = sharedName;
        shared.m_weight = 1f;
        shared.m_maxStackSize = maxStackSize;
        return prefab;
    }

    private static GameObject Chest(string prefabName, params (GameObject item, float weight)[] drops)
    {
        var prefab = new GameObject(prefabName);
        Container chest = prefab.AddComponent<Container>();
        foreach (var drop in drops)
        {
            chest.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = drop.item, m_stackMin = 1, m_stackMax = 5, m_weight = drop.weight });
        }
        return prefab;
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    private void Awake()
    {
        instance = this;
    }

    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        // Локация уже построена в мире (зона сгенерирована)
        public bool m_placed;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        [NonSerialized]
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        // Количество не масштабируется по уровню мира
        public bool m_dontScale;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return _items;
    }

    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData prefabData = prefab.GetComponent<ItemDrop>().m_itemData;
        // One entry holds the whole amount, even past m_maxStackSize, without merging into an
        // existing stack, while the game's inventory fills stacks and grid slots.
        _items.Add(new ItemDrop.ItemData { m_shared = prefabData.m_shared, m_stack = amount, m_dropPrefab = prefab });
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            _items.Remove(item);
        }
    }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory _inventory = new Inventory();

    public Inventory GetInventory()
    {
        return _inventory;
    }

    // Использование предмета (ПКМ); ванильное действие (экипировка, еда) здесь не воссоздано
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Vector3 m_lookDir;
    private readonly HashSet<string> _knownRecipes = new HashSet<string>();

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    public void SetLookDir(Vector3 dir, float transitionTime)
    {
        m_lookDir = dir;
    }

    public bool IsRecipeKnown(string name)
    {
        return _knownRecipes.Contains(name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        _knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// Known recipes are listed whatever station is nearby, while the game also filters by crafting
    /// station.
    /// </summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_item != null && IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                available.Add(recipe);
            }
        }
    }

    // Загрузка персонажа из профиля
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class InventoryGui : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel()
    {
    }
}

/// <summary>
/// Игровая консоль: команда — первое слово строки.
/// </summary>
public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            _action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            _action(args);
        }
    }

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        // Only the first word picks the command and nothing else reaches the action, while the
        // game also hands the action the following words as Args.
        string name = text.Trim().Split(' ')[0].ToLowerInvariant();
        if (commands.TryGetValue(name, out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs { Context = this });
        }
        else
        {
            AddString("Unknown command: " + name);
        }
    }
}
