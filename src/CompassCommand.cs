/*
 * Registers a console command that searches the local player's inventory for an item whose shared
 * name matches the plugin's item name and passes it to Player.UseItem, the same path as using the
 * item by hand. Without a local player, or without such an item, the command only prints a line to
 * the console.
 */
namespace TraderCompass
{
    /// <summary>
    /// Консольная команда compass: использует компас из инвентаря так же, как ПКМ
    /// (кулдаун, ядро суртлинга и сообщения — те же).
    /// </summary>
    internal static class CompassCommand
    {
        public static void Register()
        {
            new Terminal.ConsoleCommand("compass", "использовать компас торговца (как ПКМ)", args =>
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    args.Context.AddString("Компас: нет локального игрока");
                    return;
                }
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_shared != null && item.m_shared.m_name == TraderCompassPlugin.ItemName)
                    {
                        player.UseItem(player.GetInventory(), item, false);
                        // Only the first matching item is used, even when the inventory holds
                        // several.
                        return;
                    }
                }
                args.Context.AddString("Компаса нет в инвентаре");
            });
        }
    }
}
