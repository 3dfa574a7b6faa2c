/*
 * Adds a craftable compass item to the game and makes using it turn the player toward a trader
 * location. On game start, the Game.Start postfix registers two routed RPCs, adds a forge recipe
 * to ObjectDB and appends a weighted compass drop to matching treasure-chest prefabs. The UseItem
 * prefix intercepts the compass, applies a cooldown and a surtling-core cost, and finds a position
 * through CompassCache, then TraderPosSync, then a scan of ZoneSystem location instances. When
 * nothing is known locally it sends a request to the server. The server's reply is handled by
 * OnPosReceived, which fills TraderPosSync so the next use succeeds. Spawn, load and
 * crafting-panel postfixes call RecipeUnlocker so the recipe becomes known.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TraderCompass
{
    /// <summary>
    /// При старте игры: регистрирует RPC, создаёт рецепт компаса и добавляет компас
    /// в лут данжных сундуков.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_LootPatch
    {
        // Доля компаса в луте сундука, %
        private const float LootChancePercent = 4f;

        /// <summary>
        /// Runs after Game.Start. RegisterRPC is called outside the try block and before the
        /// readiness checks, so cache resets and handler registration happen even when ZNetScene or
        /// ObjectDB is missing and the method returns early. Any exception after that point is
        /// logged and swallowed.
        /// </summary>
        private static void Postfix()
        {
            RegisterRPC();
            try
            {
                ZNetScene zns = ZNetScene.instance;
                if (zns == null)
                {
                    return;
                }
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return;
                }

                GameObject compassPrefab = null;
                // Linear search by exact, case-sensitive prefab name. The same GameObject is later
                // referenced by the recipe and by every added drop entry, so both features depend
                // on this lookup.
                foreach (GameObject prefab in zns.m_prefabs)
                {
                    if (prefab != null && prefab.name == TraderCompassPlugin.ItemPrefabName)
                    {
                        compassPrefab = prefab;
                        break;
                    }
                }
                // Without the prefab, neither the recipe nor the chest loot is added.
                if (compassPrefab == null)
                {
                    TraderCompassPlugin.Log.LogWarning("Компас не найден в ZNetScene — лут сундуков не добавлен");
                    return;
                }

                // Рецепт компаса (кузница: бронза ×4 + серебро ×4 + кристалл ×1 + ядро суртлинга ×1 → 1 компас)
                EnsureCompassRecipe(zns, db, compassPrefab);

                // Данжные сундуки: TreasureChest с blackforest или dungeon в имени
                int added = 0;
                // A prefab qualifies only if its name contains TreasureChest and also blackforest
                // or dungeon, all compared case-insensitively. A name containing TreasureChest but
                // neither of the other words is skipped.
                foreach (GameObject prefab in zns.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    string name = prefab.name;
                    if (name.IndexOf("TreasureChest", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    if (name.IndexOf("blackforest", System.StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("dungeon", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    Container chest = prefab.GetComponent<Container>();
                    // Prefabs without a Container, or whose Container has no default drop table,
                    // are skipped.
                    if (chest == null || chest.m_defaultItems == null)
                    {
                        continue;
                    }

                    // This check keeps the loop idempotent: a chest that already lists the compass
                    // prefab gets no second entry. The summed weight is then discarded, so
                    // totalWeight is used only for chests without a compass entry.
                    bool alreadyHasCompass = false;
                    float totalWeight = 0f;
                    foreach (DropTable.DropData drop in chest.m_defaultItems.m_drops)
                    {
                        if (drop.m_item == compassPrefab)
                        {
                            alreadyHasCompass = true;
                            break;
                        }
                        totalWeight += drop.m_weight;
                    }
                    if (alreadyHasCompass)
                    {
                        continue;
                    }

                    // Вес: LootChancePercent% от итоговой суммы весов сундука
                    // Пример: сумма прочих весов 60 → добавленный вес 60*0.04/0.96 = 2.5 (≈ 4% от общей суммы)
                    float addWeight = totalWeight * (LootChancePercent / 100f) / (1f - LootChancePercent / 100f);
                    // The added weight solves w / (total + w) = p for w, giving w = total·p/(1−p).
                    // With an empty drop list, totalWeight is 0 and the compass entry gets weight
                    // 0. The stack is fixed at exactly one.
                    chest.m_defaultItems.m_drops.Add(new DropTable.DropData
                    {
                        m_item = compassPrefab,
                        m_stackMin = 1,
                        m_stackMax = 1,
                        m_weight = addWeight,
                        m_dontScale = true
                    });
                    added++;
                }

                // Counts only chests that actually received a new entry, so nothing is logged on a
                // repeat start where every chest already had the compass.
                if (added > 0)
                {
                    TraderCompassPlugin.Log.LogInfo("Компас добавлен в лут сундуков: " + added + " шт");
                }
            }
            catch (System.Exception ex)
            {
                // An exception here stops processing of any remaining chests. It is reported
                // through Unity's Debug.LogError, not the plugin logger.
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка добавления лута: " + ex);
            }
        }

        // Канал запрос↔ответ: клиент без позиции торговца шлёт запрос серверу,
        // сервер отвечает координатами торговца своего мира
        private static void RegisterRPC()
        {
            // Both caches are cleared on every world start, so a trader position from a previously
            // loaded world is not reused.
            CompassCache.Reset();
            TraderPosSync.Reset();
            // Without the routed RPC system, neither handler is registered.
            // RequestTraderPosFromServer checks the same instance, so compass use then relies on
            // local lookup alone.
            if (ZRoutedRpc.instance == null)
            {
                TraderCompassPlugin.Log.LogWarning("ZRoutedRpc недоступен при старте мира — RPC не зарегистрированы");
                return;
            }
            // The request carries no payload; its handler receives only the sender id. The reply's
            // three generic parameters are position, placed flag and found flag, in the order
            // passed by the InvokeRoutedRPC calls in TraderCompassRPC.
            ZRoutedRpc.instance.Register(
                "TraderCompass_RequestPos",
                TraderCompassRPC.OnPosRequested);
            ZRoutedRpc.instance.Register<Vector3, bool, bool>(
                "TraderCompass_Pos",
                TraderCompassRPC.OnPosReceived);
            TraderCompassPlugin.Log.LogInfo("RPC зарегистрированы (запрос позиции и ответ)");
        }

        /// <summary>
        /// Returns the first ObjectDB item whose shared name token equals sharedName, or null.
        /// Silver is matched by this token rather than by a prefab name.
        /// </summary>
        private static ItemDrop FindItemBySharedName(ObjectDB db, string sharedName)
        {
            foreach (GameObject itemObj in db.m_items)
            {
                if (itemObj == null)
                {
                    continue;
                }
                ItemDrop drop = itemObj.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    && drop.m_itemData.m_shared.m_name == sharedName)
                {
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// Рецепт «Компас» добавляется напрямую в ObjectDB.m_recipes, если его там ещё нет
        /// </summary>
        private static void EnsureCompassRecipe(ZNetScene zns, ObjectDB db, GameObject compassPrefab)
        {
            // Returns early if any recipe already produces an item whose GameObject is named like
            // the compass prefab. Because the recipe created below produces exactly that item,
            // repeated Game.Start calls add at most one recipe.
            foreach (Recipe existing in db.m_recipes)
            {
                if (existing != null && existing.m_item != null && existing.m_item.gameObject.name == TraderCompassPlugin.ItemPrefabName)
                {
                    return;
                }
            }

            // Станция — КУЗНИЦА: префаб piece_forge, иначе станция из существующих рецептов
            GameObject forgePrefab = zns != null ? zns.GetPrefab("piece_forge") : null;
            CraftingStation forge = forgePrefab != null ? forgePrefab.GetComponent<CraftingStation>() : null;
            // Fallback when the piece_forge prefab or its CraftingStation is missing: borrow the
            // station from the first existing recipe whose station token is $piece_forge.
            if (forge == null)
            {
                foreach (Recipe existing in db.m_recipes)
                {
                    if (existing != null && existing.m_craftingStation != null && existing.m_craftingStation.m_name == "$piece_forge")
                    {
                        forge = existing.m_craftingStation;
                        break;
                    }
                }
            }

            // Bronze, crystal and core are looked up by prefab name; silver is looked up by its
            // shared name token.
            GameObject bronzePrefab = db.GetItemPrefab("Bronze");
            ItemDrop silver = FindItemBySharedName(db, "$item_silver");
            GameObject crystalPrefab = db.GetItemPrefab("Crystal");
            GameObject corePrefab = db.GetItemPrefab("SurtlingCore");

            // Every missing component is collected first, so a single warning names all gaps. The
            // recipe is created only when the station and all four resources were found.
            var missing = new List<string>();
            if (forge == null) missing.Add("кузница");
            if (bronzePrefab == null) missing.Add("бронза");
            if (silver == null) missing.Add("серебро");
            if (crystalPrefab == null) missing.Add("кристалл");
            if (corePrefab == null) missing.Add("ядро");
            if (missing.Count > 0)
            {
                TraderCompassPlugin.Log.LogWarning("Рецепт компаса: не найдены компоненты — " + string.Join(", ", missing));
                return;
            }

            // Created in memory with CreateInstance and appended straight to ObjectDB.m_recipes.
            // The idempotence check above matches the output item, not this recipe name.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Compass_Trader";
            recipe.m_item = compassPrefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_craftingStation = forge;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = bronzePrefab.GetComponent<ItemDrop>(), m_amount = 4 },
                new Piece.Requirement { m_resItem = silver.GetComponent<ItemDrop>(), m_amount = 4 },
                new Piece.Requirement { m_resItem = crystalPrefab.GetComponent<ItemDrop>(), m_amount = 1 },
                new Piece.Requirement { m_resItem = corePrefab.GetComponent<ItemDrop>(), m_amount = 1 }
            };
            db.m_recipes.Add(recipe);
            TraderCompassPlugin.Log.LogInfo("Рецепт компаса создан: кузница, 4 бронзы + 4 серебра + 1 кристалл + 1 ядро");
        }
    }

    /// <summary>
    /// ПКМ по компасу: Humanoid.UseItem.
    /// В обычном случае позиция из кэша/синка; без позиции — запрос у сервера (RPC), позиция приходит позже.
    /// При запуске (ядро + кулдаун) компас поворачивает игрока на торговца
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem", new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class Humanoid_UseItem_Patch
    {
        // Cooldown length in seconds, 10 minutes. _nextUseTime is static and compared against
        // Time.time, so one cooldown covers every Player in this process. It starts at 0, so the
        // first use is never blocked.
        private const float CooldownSeconds = 600f;
        private static float _nextUseTime;

        // Returning false skips the original UseItem for the compass; returning true lets other
        // items and non-player humanoids through unchanged. The order of checks is cooldown, then
        // position lookup, then core cost, so a core is spent only when a position is already
        // known.
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Matches the display name TraderCompassPlugin.ItemName; a localized name would let
            // the item through without the patch.
            if (item == null || item.m_shared == null || item.m_shared.m_name != TraderCompassPlugin.ItemName)
            {
                return true;
            }

            Player player = __instance as Player;
            if (player == null)
            {
                return true;
            }

            if (Time.time < _nextUseTime)
            {
                // Remaining time is split into whole minutes and seconds. For example, left =
                // 125.7 gives (int)(2.09) = 2 minutes and (int)(5.7) = 5 seconds.
                float left = _nextUseTime - Time.time;
                player.Message(MessageHud.MessageType.Center,
                    "Компас остывает: ещё " + (int)(left / 60f) + " мин " + (int)(left % 60f) + " с");
                return false;
            }

            Vector3 target;
            bool placed;
            // When no position can be found, a server request is sent and the use ends without
            // spending a core or starting the cooldown. The player uses the compass again after
            // the reply arrives.
            if (!TryFindTrader(player.transform.position, out target, out placed))
            {
                RequestTraderPosFromServer(player);
                return false;
            }
            // Запуск компаса — ядро суртлинга из рюкзака (гейт)
            if (!TryConsumeSurtlingCore(player))
            {
                player.Message(MessageHud.MessageType.Center, "Для запуска компаса нужно 1 ядро суртлинга");
                return false;
            }
            // The cooldown is set only after the core is removed and the turn is applied.
            ShowTraderDirection(player, target, placed);
            _nextUseTime = Time.time + CooldownSeconds;
            return false;
        }

        /// <summary>
        /// Снимает одно ядро суртлинга (SurtlingCore) из инвентаря
        /// </summary>
        private static bool TryConsumeSurtlingCore(Player player)
        {
            // Removes one unit from the first stack whose drop prefab is named SurtlingCore, so
            // the order returned by GetAllItems decides which stack is used. The method returns
            // right after removing, so the loop does not continue over a changed inventory.
            foreach (ItemDrop.ItemData itemData in player.GetInventory().GetAllItems())
            {
                if (itemData != null && itemData.m_dropPrefab != null
                    && itemData.m_dropPrefab.name == "SurtlingCore")
                {
                    player.GetInventory().RemoveItem(itemData, 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Плавный поворот игрока в сторону торговца +
        /// сообщение: направление по сторонам света и расстояние
        /// </summary>
        private static void ShowTraderDirection(Player player, Vector3 traderPos, bool traderPlaced)
        {
            if (player == null)
            {
                return;
            }
            Vector3 dir = traderPos - player.transform.position;
            float distance = dir.magnitude;
            player.SetLookDir(dir, 3.5f);

            // An unplaced location gets the title marking it as a possible point rather than a
            // confirmed trader.
            string titleName = traderPlaced ? "Торговец" : "Торговец (возможная точка)";
            player.Message(MessageHud.MessageType.TopLeft,
                titleName + ": " + BearingHelper.BearingName(dir) + " (" + distance.ToString("F0") + " м)");
        }

        /// <summary>
        /// Определение местоположения торговца: кэшированная размещённая локация → позиция, полученная с
        /// сервера по RPC → ближайшая локация торговца из известных клиенту. Возвращает true, когда позиция известна
        /// </summary>
        private static bool TryFindTrader(Vector3 near, out Vector3 pos, out bool traderPlaced)
        {
            // Out values default to zero and false, so every false return leaves them defined.
            pos = Vector3.zero;
            traderPlaced = false;

            // 1. Кэшированное РАЗМЕЩЁННОЕ местоположение
            if (CompassCache.Valid && CompassCache.Placed)
            {
                pos = CompassCache.Pos;
                traderPlaced = true;
                return true;
            }

            // 2. Позиция, полученная по RPC
            if (TraderPosSync.SyncedValid)
            {
                pos = TraderPosSync.SyncedPos;
                traderPlaced = TraderPosSync.Placed;
                return true;
            }

            // 3. Кэшированное НЕ-размещённое (возможная точка) — но только пока TTL не истёк
            if (CompassCache.Valid && Time.time < CompassCache.NextScanTime)
            {
                pos = CompassCache.Pos;
                traderPlaced = CompassCache.Placed;
                return true;
            }

            // Reached only when no placed cache, synced position or fresh unplaced cache applies.
            // The 2-second window is set before the scan, even when the scan then finds nothing,
            // so an unplaced result is reused for up to 2 seconds before rescanning.
            CompassCache.NextScanTime = Time.time + 2f;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            ZoneSystem.LocationInstance? placedLoc = null;
            float bestPlacedDist = float.MaxValue;
            ZoneSystem.LocationInstance? nearestLoc = null;
            float bestNearestDist = float.MaxValue;

            // A single pass keeps two minima measured from near: the closest placed trader
            // location and the closest unplaced one. A placed location always wins over a nearer
            // unplaced one; with placed at 3000 m and unplaced at 500 m, the placed one is chosen.
            foreach (var kvp in zs.m_locationInstances)
            {
                ZoneSystem.ZoneLocation zoneLocation = kvp.Value.m_location;
                if (!IsTraderLocation(zoneLocation))
                {
                    continue;
                }
                float dist = Vector3.Distance(kvp.Value.m_position, near);

                if (kvp.Value.m_placed)
                {
                    if (dist < bestPlacedDist)
                    {
                        bestPlacedDist = dist;
                        placedLoc = kvp.Value;
                    }
                }
                else
                {
                    if (dist < bestNearestDist)
                    {
                        bestNearestDist = dist;
                        nearestLoc = kvp.Value;
                    }
                }
            }

            ZoneSystem.LocationInstance chosen;
            if (placedLoc.HasValue)
            {
                chosen = placedLoc.Value;
                traderPlaced = true;
            }
            else if (nearestLoc.HasValue)
            {
                chosen = nearestLoc.Value;
            }
            else
            {
                // The not-found message is logged once per world start, because DumpLogged is
                // cleared only by CompassCache.Reset.
                if (!CompassCache.DumpLogged)
                {
                    CompassCache.DumpLogged = true;
                    TraderCompassPlugin.Log.LogInfo("Локация торговца не найдена локально (локаций в списке: " + zs.m_locationInstances.Count + ") — при ПКМ будет запрошена позиция у сервера");
                }
                return false;
            }

            // A placed result is then served by step 1 with no expiry; an unplaced result is
            // served by step 3 only until NextScanTime.
            CompassCache.Valid = true;
            CompassCache.Placed = traderPlaced;
            CompassCache.Pos = chosen.m_position;
            pos = chosen.m_position;
            return true;
        }

        // Matches by case-insensitive substring of the location's prefab name. A null location or
        // a null name never counts as a trader.
        private static bool IsTraderLocation(ZoneSystem.ZoneLocation zoneLocation)
        {
            if (zoneLocation == null)
            {
                return false;
            }
            string prefabName = zoneLocation.m_prefabName;
            if (prefabName == null)
            {
                return false;
            }
            return prefabName.IndexOf("vendor_blackforest", System.StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("haldor", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Клиент без позиции торговца запрашивает её у сервера,
        // который ищет торговые локации в своём ZoneSystem
        private static void RequestTraderPosFromServer(Player player)
        {
            // A use within 5 seconds of the last request returns silently, with no message and no
            // new request.
            if (Time.time < TraderPosSync.NextRequestTime)
            {
                return;
            }
            TraderPosSync.NextRequestTime = Time.time + 5f;
            if (ZRoutedRpc.instance == null)
            {
                TraderCompassPlugin.Log.LogWarning("ZRoutedRpc недоступен — запрос позиции не отправлен");
                return;
            }
            // The timestamp was already set above, so even a press that fails the ZRoutedRpc check
            // below still starts the 5-second wait.
            player.Message(MessageHud.MessageType.Center, "Запрашиваю позицию торговца у сервера...");
            TraderCompassPlugin.Log.LogInfo("Локально торговец не найден — отправляю запрос на сервер");
            // Sent with no explicit target peer. OnPosRequested answers only where ZNet reports a
            // server.
            ZRoutedRpc.instance.InvokeRoutedRPC("TraderCompass_RequestPos");
        }
    }

    /// <summary>
    /// Handlers for the two routed RPCs registered in RegisterRPC. The server side answers a
    /// position request; the client side stores the answer in TraderPosSync.
    /// </summary>
    internal static class TraderCompassRPC
    {
        /// <summary>
        /// Сервер: клиент запросил позицию торговца — ищем в своих локациях и отвечаем
        /// </summary>
        public static void OnPosRequested(long sender)
        {
            try
            {
                // Только на сервере (синглплеер — тоже сервер)
                if (!ZNet.instance || !ZNet.instance.IsServer())
                {
                    return;
                }
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null)
                {
                    return;
                }

                ZoneSystem.LocationInstance? placedLoc = null;
                float bestPlacedDist = float.MaxValue;
                ZoneSystem.LocationInstance? nearestLoc = null;
                float bestNearestDist = float.MaxValue;
                // Uses the same placed-over-unplaced rule as TryFindTrader. Distances are measured
                // from the server's own local player, or from the world origin when it has none,
                // not from the requesting client.
                Vector3 from = Player.m_localPlayer
                    ? Player.m_localPlayer.transform.position
                    : Vector3.zero;

                // Used only in the log lines below.
                int traderLocations = 0;
                foreach (var kvp in zs.m_locationInstances)
                {
                    ZoneSystem.ZoneLocation loc = kvp.Value.m_location;
                    if (!IsTraderLocation(loc))
                    {
                        continue;
                    }
                    traderLocations++;
                    float dist = Vector3.Distance(kvp.Value.m_position, from);
                    if (kvp.Value.m_placed)
                    {
                        if (dist < bestPlacedDist)
                        {
                            bestPlacedDist = dist;
                            placedLoc = kvp.Value;
                        }
                    }
                    else if (dist < bestNearestDist)
                    {
                        bestNearestDist = dist;
                        nearestLoc = kvp.Value;
                    }
                }

                // Placed beats unplaced regardless of distance; the nearest unplaced location is
                // used only when no placed one exists.
                ZoneSystem.LocationInstance? chosenLoc = placedLoc.HasValue ? placedLoc : nearestLoc;
                if (chosenLoc.HasValue)
                {
                    bool placed = chosenLoc.Value.m_placed;
                    TraderCompassPlugin.Log.LogInfo("RPC: отвечаю клиенту " + sender + ": позиция ("
                        + chosenLoc.Value.m_position.x.ToString("F0") + ", "
                        + chosenLoc.Value.m_position.y.ToString("F0") + ", "
                        + chosenLoc.Value.m_position.z.ToString("F0") + "), размещён=" + placed
                        + " (торговых локаций: " + traderLocations + ")");
                    // The reply goes only to the requesting peer and carries the position, whether
                    // the location is placed, and found = true.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TraderCompass_Pos", chosenLoc.Value.m_position, placed, true);
                }
                else
                {
                    // Торговец не найден — клиент может повторить запрос позже
                    TraderCompassPlugin.Log.LogWarning("RPC: торговец не найден среди " + zs.m_locationInstances.Count
                        + " локаций мира (торговых: " + traderLocations + ") — мир ещё генерируется?");
                    // With found = false, OnPosReceived returns before reading the position or the
                    // placed flag.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TraderCompass_Pos", Vector3.zero, false, false);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка ответа на запрос: " + ex);
            }
        }

        /// <summary>
        /// Клиент: сервер прислал позицию (или отказ) — кэшируем, игроку — подсказка
        /// </summary>
        public static void OnPosReceived(long sender, Vector3 pos, bool placed, bool found)
        {
            try
            {
                // A negative reply leaves TraderPosSync unchanged, so an earlier synced position,
                // if any, stays usable.
                if (!found)
                {
                    TraderCompassPlugin.Log.LogInfo("RPC: сервер ответил — торговец пока не найден в мире");
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Торговец пока не известен серверу — мир ещё генерируется, попробуй позже");
                    }
                    return;
                }
                // Once SyncedValid is set, TryFindTrader returns this position ahead of any
                // unplaced cache until the next world start resets it. Nothing here turns the
                // player; the next use of the compass does.
                TraderPosSync.SyncedPos = pos;
                TraderPosSync.Placed = placed;
                TraderPosSync.SyncedValid = true;
                TraderCompassPlugin.Log.LogInfo("RPC: получена позиция торговца (" + pos.x.ToString("F0") + ", "
                    + pos.y.ToString("F0") + ", " + pos.z.ToString("F0") + "), размещён=" + placed);
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Позиция торговца получена — нажми ПКМ ещё раз");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка приёма позиции: " + ex);
            }
        }

        // Торговая локация — Haldor: vendor_blackforest*, haldor* (копия Humanoid_UseItem_Patch.IsTraderLocation)
        private static bool IsTraderLocation(ZoneSystem.ZoneLocation location)
        {
            if (location == null)
            {
                return false;
            }
            string prefabName = location.m_prefabName;
            if (prefabName == null)
            {
                return false;
            }
            return prefabName.IndexOf("vendor_blackforest", System.StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("haldor", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Позиция торговца, полученная с сервера по RPC.
    /// </summary>
    internal static class TraderPosSync
    {
        /// <summary>
        /// Position from the last positive reply, read only while SyncedValid is true.
        /// </summary>
        public static Vector3 SyncedPos;
        public static bool SyncedValid;
        // Сервер сообщил, что это размещённая локация
        public static bool Placed;
        // Кулдаун запроса позиции — повтор не чаще чем раз в 5 секунд
        public static float NextRequestTime;

        /// <summary>
        /// Called from RegisterRPC on each world start. SyncedPos keeps its old value, but it is
        /// guarded by SyncedValid.
        /// </summary>
        public static void Reset()
        {
            SyncedValid = false;
            Placed = false;
            NextRequestTime = 0f;
        }
    }

    /// <summary>
    /// Кэш позиции торговца, чтобы не перебирать zs.m_locationInstances при каждом ПКМ
    /// </summary>
    internal static class CompassCache
    {
        /// <summary>
        /// Position of the last local scan result, read only while Valid is true.
        /// </summary>
        public static Vector3 Pos;
        // Кэш валиден
        public static bool Valid;

        // Найден размещённый торговец (без TTL)
        public static bool Placed;

        // TTL для НЕ-размещённого кэша
        public static float NextScanTime;

        // Однократная запись в лог числа локаций мира, если торговец не найден
        public static bool DumpLogged;

        /// <summary>
        /// Pos and NextScanTime keep their values, but Pos is read only while Valid is true, and
        /// NextScanTime only together with Valid.
        /// </summary>
        public static void Reset()
        {
            Valid = false;
            Placed = false;
            DumpLogged = false;
        }
    }

    /// <summary>
    /// Направление по курсу (8 румбов по азимуту). Верх карты (+z) = север, правый край (+x) = восток
    /// </summary>
    internal static class BearingHelper
    {
        /// <summary>
        /// Atan2(x, z) gives a clockwise angle from +z, which is normalised to 0–360 and rounded to
        /// the nearest 45° sector. For example, dir = (1, 0, −1) gives 135°, so index 3; an angle
        /// of 350° rounds to 8, and % 8 wraps it to index 0. A zero vector gives 0°, the first
        /// name.
        /// </summary>
        public static string BearingName(Vector3 dir)
        {
            float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg; // 0 = север, 90 = восток
            if (angle < 0f)
            {
                angle += 360f;
            }
            string[] names = { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };
            return names[Mathf.RoundToInt(angle / 45f) % 8];
        }
    }

    /// <summary>
    /// Выдача рецепта компаса игроку при спавне.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        /// <summary>
        /// Unlocks the recipe on spawn. Together with the Load and crafting-panel postfixes, this
        /// is one of three places that call RecipeUnlocker.UnlockFor.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return;
                }
                RecipeUnlocker.UnlockFor(__instance, db);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка выдачи рецепта: " + ex);
            }
        }
    }

    /// <summary>
    /// Выдача рецепта компаса после загрузки персонажа.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Load")]
    internal static class Player_Load_Patch
    {
        /// <summary>
        /// Same unlock, run after Player.Load. Errors are caught, so a failure here does not break
        /// loading.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return;
                }
                RecipeUnlocker.UnlockFor(__instance, db);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка выдачи рецепта (загрузка): " + ex);
            }
        }
    }

    /// <summary>
    /// Проверка рецепта при КАЖДОМ обновлении панели крафта — дёшево, если рецепт уже известен, а если нет — добавляем.
    /// Первые два вызова дополнительно пишут в лог диагностику меню крафта.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class InventoryGui_UpdateCraftingPanel_Patch
    {
        // Диагностика: первые вызовы при открытии меню логируют, доступен ли компас
        private static int _diagCalls;
        /// <summary>
        /// Runs after every crafting panel refresh, so the unlock is retried each time the panel
        /// updates. The static counter limits diagnostics to the first two calls per process and is
        /// never reset.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                var player = Player.m_localPlayer;
                ObjectDB db = ObjectDB.instance;
                if (player == null || db == null)
                {
                    return;
                }
                RecipeUnlocker.UnlockFor(player, db);
                if (_diagCalls < 2)
                {
                    _diagCalls++;
                    LogCraftingMenuDiagnostics(player, db);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка выдачи рецепта (меню): " + ex);
            }
        }

        /// <summary>
        /// Logs three facts for the local player: whether the compass recipe is in the available
        /// list, whether an item named like the compass prefab is in ObjectDB.m_items, and whether
        /// the recipe is known by its display name. Its own try/catch keeps a diagnostic error
        /// separate from the unlock's error message.
        /// </summary>
        private static void LogCraftingMenuDiagnostics(Player player, ObjectDB db)
        {
            try
            {
                // Есть ли компас среди доступных рецептов
                var available = new List<Recipe>();
                player.GetAvailableRecipes(ref available);
                bool inAvailable = false;
                foreach (Recipe r in available)
                {
                    if (r != null && r.m_item != null && r.m_item.gameObject.name == TraderCompassPlugin.ItemPrefabName)
                    {
                        inAvailable = true;
                        break;
                    }
                }
                // Есть ли предмет в ObjectDB
                bool inObjectDb = false;
                foreach (GameObject go in db.m_items)
                {
                    if (go != null && go.name == TraderCompassPlugin.ItemPrefabName)
                    {
                        inObjectDb = true;
                        break;
                    }
                }
                TraderCompassPlugin.Log.LogInfo("Меню крафта: компас в доступных: " + inAvailable
                    + " из " + available.Count + ", предмет в БД: " + inObjectDb
                    + ", рецепт изучен: " + player.IsRecipeKnown(TraderCompassPlugin.ItemName));
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + TraderCompassPlugin.PluginName + "] Ошибка диагностики меню: " + ex);
            }
        }
    }
}
