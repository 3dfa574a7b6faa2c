// Хост: делает за BepInEx и игру ровно то, что нужно плагину, и печатает всё, что он пишет и показывает.
// dotnet run --project example -- [--trader X,Z[,unplaced]]... [--player X,Z] [--cores N]
// Ввод построчно: "wait S" — проходит S секунд игрового времени, иначе строка вводится в консоль игры.
using System;
using System.Collections.Generic;
using System.Globalization;
using TraderCompass;
using UnityEngine;

var traders = new List<(Vector3 position, bool placed)>();
Vector3 playerPosition = Vector3.zero;
int cores = 0;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string[] values = args[i + 1].Split(',');
    switch (args[i])
    {
        case "--trader":
            traders.Add((Position(values), !(values.Length > 2 && values[2] == "unplaced")));
            break;
        case "--player":
            playerPosition = Position(values);
            break;
        case "--cores":
            cores = int.Parse(values[0]);
            break;
        default:
            Console.Error.WriteLine("Неизвестный ключ: " + args[i]);
            return 2;
    }
}

// Загрузка плагинов, как в BepInEx: Jötunn раньше зависящего от него плагина
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Jotunn.Main>();
manager.AddComponent<TraderCompassPlugin>();

Game.StartWorld(traders, playerPosition,
    new Dictionary<string, int> { [TraderCompassPlugin.ItemPrefabName] = 1, ["SurtlingCore"] = cores });
new GameObject("InventoryGui").AddComponent<InventoryGui>().UpdateCraftingPanel();

Terminal console = new GameObject("Console").AddComponent<Terminal>();
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0)
    {
        continue;
    }
    Console.WriteLine("> " + line);
    if (line.StartsWith("wait "))
    {
        Time.time += float.Parse(line.Substring(5), CultureInfo.InvariantCulture);
    }
    else
    {
        console.TryRunCommand(line);
    }
}
return 0;

static Vector3 Position(string[] values)
{
    return new Vector3(float.Parse(values[0], CultureInfo.InvariantCulture), 0f, float.Parse(values[1], CultureInfo.InvariantCulture));
}
