namespace TraderCompass
{
    /// <summary>
    /// Выдача рецепта компаса игроку: дёшево, если рецепт уже известен.
    /// </summary>
    internal static class RecipeUnlocker
    {
        public static void UnlockFor(Player player, ObjectDB db)
        {
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != TraderCompassPlugin.ItemPrefabName)
                {
                    continue;
                }
                // Рецепт известен игроку по общему имени предмета
                if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
                {
                    player.AddKnownRecipe(recipe);
                    TraderCompassPlugin.Log.LogInfo("Рецепт компаса выдан игроку");
                }
                return;
            }
        }
    }
}
